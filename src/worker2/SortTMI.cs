/*
 * Sorts a binary file of fixed-size MyRecord entries through temporary chunk files and writes the
 * result under Settings.TEMP_DIR. SortTMI_ and SortTMI_byParam cut the source into NumOfBufFiles
 * files and sort each one through MyFile. They then merge neighbouring files in pairs, round after
 * round, until one file remains, and rename that file. SortTMI_OneTime instead sorts each chunk in
 * memory and merges all chunks at once. The Delete* methods drop repeated neighbouring records by
 * streaming them into a file whose name ends in an underscore, then replacing the original. The
 * public static fields are shared by every instance and are rewritten by the chunked sort calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace worker2
{
    /// <summary>
    /// Instances carry no state of their own; all sizes and switches live in the static fields
    /// below.
    /// </summary>
    public class SortTMI
    {
        public static int MAX_PART_SIZE = 4000000;
        /// <summary>
        /// Each chunked sort call overwrites this with the record count of its source file;
        /// SortTMI_old uses the stored value only when it generates a random file.
        /// </summary>
        public static long MAX_ARR_SIZE = 1000000; // Максимально записей (массивов)
        /// <summary>
        /// Byte length of one chunk, always a whole number of records: the records per chunk,
        /// rounded up, times ELEM_SIZE.
        /// </summary>
        public static long FILE_LEN;
        /// <summary>
        /// Set from NumOfBufFiles by the chunked sorts; SortTMI_old reads its current value when no
        /// count is passed.
        /// </summary>
        public static int MAX_FILES = 200;
        /// <summary>
        /// When true, both inputs of a pair merge are closed and deleted right after that merge;
        /// when false they stay open and on disk.
        /// </summary>
        public static bool DELETE_TEMP = true;
        /// <summary>
        /// Turns on progress output; at the end of a sort it also makes the method wait for a key
        /// press on the console.
        /// </summary>
        public static bool LOG_TO_CONSOLE = false;

       

        /// <summary>
        /// Two records match only when time, SBLID and value are all equal; DeleteEqualRepeat uses
        /// this to drop exact repeats.
        /// </summary>
        private static bool CompareRec(MyRecord R1, MyRecord R2) {
            if (R1.Time != R2.Time) {
                return false;
            }

            if (R1.SBLID != R2.SBLID) {
                return false;
            }
            if (R1.Value != R2.Value) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same test without the time, so a record that repeats a parameter's value at a new moment
        /// counts as equal.
        /// </summary>
        private static bool CompareRecByParam(MyRecord R1, MyRecord R2) {
        
            if (R1.SBLID != R2.SBLID) {
                return false;
            }
            if (R1.Value != R2.Value) {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Removes runs of identical neighbouring records and keeps the first record of each run.
        /// Only adjacent repeats are found, so every repeat goes only if the file is already
        /// sorted. The file is rewritten in place through a copy.
        /// </summary>
        public void DeleteEqualRepeat(string InFileName) {
            MyFile F = new MyFile(InFileName, FileMode.Open);
            if (F.fs.Length > MyRecord.ELEM_SIZE) //count of 2 records
            {
                MyFile F_ = new MyFile(InFileName + "_", FileMode.Create);
                // R1 is the held record; it is written only once a different record arrives. For
                // example, the run A, A, B writes A inside the loop and B after it.
                MyRecord R1 = new MyRecord(ref F.br);
                while (F.fs.Position < F.fs.Length) {
                    MyRecord R2 = new MyRecord(ref F.br);
                    if (!CompareRec(R1, R2)) {
                        F_.bw.Write(R1.ToArr());
                        R1 = R2;
                    }
                }
                // The held record of the last run is still unwritten when the input ends, so it is
                // written here.
                F_.bw.Write(R1.ToArr());
                // Both streams are closed before the original is deleted and the copy is renamed
                // onto its path.
                F.Close();
                F_.Close();
                FileInfo FI;
                FI = new FileInfo(InFileName);
                if (FI.Exists) {
                    FI.Delete();
                }
                FI = new FileInfo(InFileName + "_");
                // Moving the copy onto InFileName works because the original was deleted just
                // above.
                FI.MoveTo(InFileName);
            }
            else {
                F.Close();
            }
        }

        /// <summary>
        /// Merges two chunk files that are already ordered by SBLID into a new file called Name, a
        /// relative path that lands in the working directory. Either input may be null, and then
        /// the other input is copied whole. Both inputs are rewound here, and the result is
        /// returned open with its position at the end.
        /// </summary>
        private MyFile MergeSelves2_byParam(MyFile Left, MyFile Right, string Name) {
            MyFile FMerge = new MyFile(Name, FileMode.Create);
            // The null side comes from padding an odd file count. The whole other file is read
            // into one buffer sized to its length and then written out.
            if (Left == null) {
                //copy right to merge
                if (Right.fs.Length > 0) {
                    Right.fs.Position = 0;
                    byte[] bytes = new byte[Right.fs.Length];
                    int numBytesToRead = (int)Right.fs.Length;
                    int numBytesRead = 0;
                    while (numBytesToRead > 0) {
                        // Read may return anything from 0 to numBytesToRead.
                        int n = Right.fs.Read(bytes, 0, bytes.Length);
                        // Break when the end of the file is reached.
                        if (n == 0) {
                            break;
                        }

                        FMerge.fs.Write(bytes, 0, n);
                        numBytesRead += n;
                        numBytesToRead -= n;
                    }
                }
                FMerge.fs.Flush();
                return FMerge;
            }
            if (Right == null) {
                //copy left to merge
                if (Left.fs.Length > 0) {
                    Left.fs.Position = 0;
                    byte[] bytes = new byte[Left.fs.Length];
                    int numBytesToRead = (int)Left.fs.Length;
                    int numBytesRead = 0;
                    while (numBytesToRead > 0) {
                        // Read may return anything from 0 to numBytesToRead.
                        int n = Left.fs.Read(bytes, 0, bytes.Length);
                        // Break when the end of the file is reached.
                        if (n == 0) {
                            break;
                        }

                        FMerge.fs.Write(bytes, 0, n);
                        numBytesRead += n;
                        numBytesToRead -= n;
                    }
                }
                FMerge.fs.Flush();
                return FMerge;
            }
            // Inputs may still sit at their end after being written, so both are rewound before
            // reading.
            if (Left.fs.Length > 0) {
                Left.fs.Position = 0;         
            }
            if (Right.fs.Length > 0) {
                Right.fs.Position = 0;
            }
            
            //Склеивание
            if (Left.fs.Length > 0 && Right.fs.Length > 0) {
                // ML and MR are the current head records, and l and r track the read positions.
                // Either position going past its file length marks that side as finished.
                MyRecord ML = new MyRecord(ref Left.br);
                MyRecord MR = new MyRecord(ref Right.br);
                long l = (long)Left.fs.Position;
                long r = (long)Right.fs.Position;

                // The loop stops once l or r exceeds its file length, and that only happens
                // through the increments in the exhausted branches.
                while (l <= Left.fs.Length && r <= Right.fs.Length) {
                    //Если SBL в левом меньше, чем в правом, пишем его
                    if (ML.SBLID < MR.SBLID) {
                        // The smaller SBLID goes first. When the left side has no more records, l
                        // is pushed past its end and the right reader steps back one record, so
                        // the unwritten MR is read again by the tail copy below.
                        FMerge.bw.Write(ML.ToArr());
                        if (l < Left.fs.Length) {
                            ML = new MyRecord(ref Left.br);
                            l = (long)Left.fs.Position;
                        }
                        else {
                            l++;
                            Right.fs.Position -= MyRecord.ELEM_SIZE;
                            r = (long)Right.fs.Position;
                        }
                    }
                    else
                        if (ML.SBLID > MR.SBLID) {
                            // Mirror of the case above, for a smaller right head.
                            FMerge.bw.Write(MR.ToArr());
                            if (r < Right.fs.Length) {
                                MR = new MyRecord(ref Right.br);
                                r = (long)Right.fs.Position;
                            }
                            else {
                                r++;
                                Left.fs.Position -= MyRecord.ELEM_SIZE;
                                l = (long)Left.fs.Position;
                            }
                        }
                        else
                            if (ML.SBLID <= MR.SBLID) {
                                // On equal SBLID the left record is written first, so records from
                                // the earlier part of the source stay ahead of those from the
                                // later part.
                                FMerge.bw.Write(ML.ToArr());
                                if (l < Left.fs.Length) {
                                    ML = new MyRecord(ref Left.br);
                                    l = (long)Left.fs.Position;
                                }
                                else {
                                    l++;
                                    Right.fs.Position -= MyRecord.ELEM_SIZE;
                                    r = (long)Right.fs.Position;
                                }
                            }
                            else
                                if (ML.SBLID > MR.SBLID) {
                                    FMerge.bw.Write(MR.ToArr());
                                    //проверяем на конец
                                    if (r < Right.fs.Length) {
                                        MR = new MyRecord(ref Right.br);
                                        r = (long)Right.fs.Position;
                                    }
                                    else {
                                        r++;
                                        Left.fs.Position -= MyRecord.ELEM_SIZE;
                                        l = (long)Left.fs.Position;
                                    }
                                }
                }
            }

            //Если остатки
            if (Left.fs.Position < Left.fs.Length) {
                // Tail copy: the finished side already sits at its end, while the other side was
                // stepped back to its unwritten head and is copied from there. If one input was
                // empty the loop never ran, so the other is copied from its start.
                FMerge.bw.Write(Left.br.ReadBytes((int)(Left.fs.Length - Left.fs.Position)));
            }
            if (Right.fs.Position < Right.fs.Length) {
                FMerge.bw.Write(Right.br.ReadBytes((int)(Right.fs.Length - Right.fs.Position)));
            }
            FMerge.fs.Flush();

            return FMerge;
        }

        /// <summary>
        /// Sorts SourceFileName by SBLID and returns the full path of TEMP_DIR plus the KDRFileName
        /// name without its extension plus _sorted_by_param.bin. NumOfBufFiles must be at least
        /// one, and it also sets MAX_FILES. Merging compares only SBLID; the order among equal
        /// SBLID inside a chunk is whatever MyFile.SortFileByParam leaves.
        /// </summary>
        public string SortTMI_byParam(string SourceFileName, int NumOfBufFiles, string KDRFileName) {
            DateTime t0 = DateTime.Now;
            string SourceFile = SourceFileName;
            MAX_FILES = NumOfBufFiles;
            //Открываем файл для считывания
            MyFile Source = new MyFile(SourceFile, FileMode.Open);
            //столько записей помещается в файле
            MAX_ARR_SIZE = Source.fs.Length / MyRecord.ELEM_SIZE;
            MyFile F = null;

            // Example with ten records and four files: ceil(10/4) = 3 records per chunk, so the
            // chunks hold 3, 3, 3 and 1 records. With fewer records than files, the trailing
            // chunks come out empty.
            FILE_LEN = Convert.ToInt32(Math.Ceiling((double)MAX_ARR_SIZE / MAX_FILES)) * MyRecord.ELEM_SIZE; //Длина файла
            FileArr bufferFiles = new FileArr();

            //Нарезка на файлы и сортировка сразу же
            if (LOG_TO_CONSOLE) {
                Console.WriteLine("Разбиваем на файлы и сортируем:");
            }
            // Chunk files are TEMP_DIR tmp_i.bin, and FileMode.Create truncates any file already
            // there.
            for (int i = 0; i < MAX_FILES; i++) {
                bufferFiles.Add(new MyFile(Settings.TEMP_DIR + "tmp_" + i + ".bin", FileMode.Create));
                // Seeking to the chunk start lets each pass read its own byte range.
                Source.fs.Position = i * FILE_LEN;
                if (LOG_TO_CONSOLE) {
                    Console.WriteLine("{0}\t-\t{1}\t{2}", Source.fs.Position, (i + 1) * FILE_LEN,
                        bufferFiles[i].fs.Name);
                }


                // A full chunk copies FILE_LEN bytes one byte at a time; the chunk that reaches
                // the end of the source stops at the source length instead.
                if ((i + 1) * FILE_LEN < Source.fs.Length) {
                    for (long j = i * FILE_LEN; j < (i + 1) * FILE_LEN; j++) {
                        bufferFiles[i].bw.Write(Source.br.ReadByte());
                    }
                }
                else {
                    for (long j = i * FILE_LEN; j < Source.fs.Length; j++) {
                        bufferFiles[i].bw.Write(Source.br.ReadByte());
                    }
                }
                bufferFiles[i].fs.Flush();

                // The sort takes the file by ref and may hand back another object. So the file is
                // taken out of the list, and the returned F is put back in the same slot.
                F = bufferFiles[i];
                bufferFiles.RemoveAt(i);
                MyFile.SortFileByParam(ref F);
                bufferFiles.Insert(i, F);
            }

            //склеим
            int buffer_i = 0;
            // Collects this round's merge outputs, which replace bufferFiles when the round ends.
            FileArr buffer_files = new FileArr();
            while (bufferFiles.Count > 1) {
                // An odd count gets a null partner, so the last file is copied unchanged into the
                // next round. For example, 5 files become 3, then 2, then 1.
                if (bufferFiles.Count % 2 != 0 && bufferFiles.Count > 0) {
                    bufferFiles.Add(null);
                }

                for (int i = 0; i < bufferFiles.Count; i += 2) {
                    DateTime t = DateTime.Now;
                    string str = "";
                    if (bufferFiles[i] != null) {
                        FileInfo FI = new FileInfo(bufferFiles[i].fs.Name);
                        str += FI.Name + " (" + (bufferFiles[i].fs.Length / 1024) + " kbytes) ";
                    }
                    if (bufferFiles[i + 1] != null) {
                        FileInfo FI = new FileInfo(bufferFiles[i + 1].fs.Name);
                        if (bufferFiles[i] != null) {
                            str += "+ ";
                        }

                        str += FI.Name + " (" + (bufferFiles[i + 1].fs.Length / 1024) + " kbytes)";
                    }
                    str += " -> ";
                    if (LOG_TO_CONSOLE) {
                        Console.Write(str + "buf_" + buffer_i + ".bin" + "\t");
                    }
                    
                    // buffer_i keeps growing across all rounds, so each output name buf_N.bin
                    // differs from every file still open from earlier rounds.
                    buffer_files.Add(MergeSelves2_byParam(bufferFiles[i], bufferFiles[i + 1], "buf_" + buffer_i + ".bin"));
                    // Inputs are deleted only after the merge has copied them; with DELETE_TEMP
                    // off, the tmp and buf files pile up.
                    if (DELETE_TEMP) {
                        if (bufferFiles[i] != null) {
                            bufferFiles[i].Close_and_Delete();
                        }
                        if (bufferFiles[i + 1] != null) {
                            bufferFiles[i + 1].Close_and_Delete();
                        }
                    }
                    buffer_i++;
                    if (LOG_TO_CONSOLE) {
                        Console.Write(DateTime.Now - t + "\n");
                    }
                }
                // Swaps in the merged files. The loop ends when at most one file is left; with a
                // single chunk no merge runs and tmp_0.bin becomes the file renamed below.
                bufferFiles.Clear();
                bufferFiles.AddRange(buffer_files);
                buffer_files.Clear();
            }
            if (LOG_TO_CONSOLE) {
                Console.WriteLine("Завершено");
            }
            var kdrSortedFileName = string.Empty;
            // At most one file remains here. Its name is kept and its stream closed before the
            // rename.
            foreach (MyFile itemm in bufferFiles) {
                kdrSortedFileName = itemm.fs.Name;
                itemm.fs.Close();
            }
            if (F != null) {
                F.Close();
            }
            Source.Close();
            if (LOG_TO_CONSOLE) {
                Console.WriteLine("Время работы: " + (DateTime.Now - t0));
            }
            if (LOG_TO_CONSOLE) {
                Console.ReadKey(true);
            }

            // The output name comes from KDRFileName: for data.kdr it is TEMP_DIR plus
            // data_sorted_by_param.bin. Any old file of that name is deleted first, because
            // FileInfo.MoveTo throws when the destination exists.
            var val = new FileInfo(KDRFileName);
            var kdrParam = new FileInfo(Settings.TEMP_DIR + val.Name.Substring(0, val.Name.LastIndexOf(val.Extension, StringComparison.Ordinal)) + "_sorted_by_param.bin");

            if (kdrParam.Exists) {
                kdrParam.Delete();
            }
            FileInfo fa;
            fa = new FileInfo(kdrSortedFileName);
            fa.MoveTo(Settings.TEMP_DIR + val.Name.Substring(0, val.Name.LastIndexOf(val.Extension, StringComparison.Ordinal)) + "_sorted_by_param.bin");
            // fa now refers to the moved file, so FullName is the new path.
            kdrSortedFileName = fa.FullName;

            return kdrSortedFileName;
        }

        /// <summary>
        /// Keeps the first record, then each record whose SBLID or value differs from the last one
        /// kept, ignoring time. For example, (A,5),(A,5),(B,1),(A,5) keeps the first, third and
        /// fourth, so only changes between neighbours survive.
        /// </summary>
        public void DeleteValueRepeatWithNoSort(string InFileName) {
            MyFile F = new MyFile(InFileName, FileMode.Open);
            if (F.fs.Length > MyRecord.ELEM_SIZE) //count of 2 records
            {
                MyFile F_ = new MyFile(InFileName + "_", FileMode.Create);
                MyRecord R1 = new MyRecord(ref F.br);
                // Unlike DeleteEqualRepeat, records are written as they are accepted, so the first
                // goes out at once and nothing is left to write after the loop.
                F_.bw.Write(R1.ToArr());
                while (F.fs.Position < F.fs.Length) {
                    MyRecord R2 = new MyRecord(ref F.br);
                    // R1 moves only on a change, so each run of equal values is represented by its
                    // earliest record and time.
                    if (!CompareRecByParam(R1, R2)) {
                        F_.bw.Write(R2.ToArr());
                        R1 = R2;
                    }
                }
                F.Close();
                F_.Close();
                FileInfo FI;
                FI = new FileInfo(InFileName);
                if (FI.Exists) {
                    FI.Delete();
                }
                FI = new FileInfo(InFileName + "_");
                FI.MoveTo(InFileName);
            }
            else {
                F.Close();
            }
        }


        /// <summary>
        /// Same filtering as DeleteValueRepeatWithNoSort: a record is kept only when its SBLID or
        /// value differs from the last kept record, and the file is replaced through a copy whose
        /// name ends in an underscore. Files of zero or one record are left untouched.
        /// </summary>
        public void DeleteValueRepeat(string InFileName) {
            MyFile F = new MyFile(InFileName, FileMode.Open);
            if (F.fs.Length > MyRecord.ELEM_SIZE) //count of 2 records
            {
                MyFile F_ = new MyFile(InFileName + "_", FileMode.Create);
                MyRecord R1 = new MyRecord(ref F.br);
                F_.bw.Write(R1.ToArr());
                while (F.fs.Position < F.fs.Length) {
                    MyRecord R2 = new MyRecord(ref F.br);
                    if (!CompareRecByParam(R1, R2)) {
                        F_.bw.Write(R2.ToArr());
                        R1 = R2;
                    }
                }
                F.Close();
                F_.Close();
                FileInfo FI;
                FI = new FileInfo(InFileName);
                if (FI.Exists) {
                    FI.Delete();
                }
                FI = new FileInfo(InFileName + "_");
                FI.MoveTo(InFileName);
            }
            else {
                F.Close();
            }
        }


        /// <summary>
        /// Merges two time-ordered chunk files into the new file Name, comparing time first and
        /// then SBLID when the times are equal. It uses the same null handling, rewind and
        /// step-back scheme as MergeSelves2_byParam.
        /// </summary>
        private MyFile MergeSelves2(MyFile Left, MyFile Right, string Name) {
            MyFile FMerge = new MyFile(Name, FileMode.Create);
            if (Left == null) {
                //copy right to merge
                if (Right.fs.Length > 0) {
                    Right.fs.Position = 0;
                    byte[] bytes = new byte[Right.fs.Length];
                    int numBytesToRead = (int)Right.fs.Length;
                    int numBytesRead = 0;
                    while (numBytesToRead > 0) {
                        // Read may return anything from 0 to numBytesToRead.
                        int n = Right.fs.Read(bytes, 0, bytes.Length);
                        // Break when the end of the file is reached.
                        if (n == 0) {
                            break;
                        }

                        FMerge.fs.Write(bytes, 0, n);
                        numBytesRead += n;
                        numBytesToRead -= n;
                    }
                }
                FMerge.fs.Flush();
                return FMerge;
            }
            if (Right == null) {
                //copy left to merge
                if (Left.fs.Length > 0) {
                    Left.fs.Position = 0;
                    byte[] bytes = new byte[Left.fs.Length];
                    int numBytesToRead = (int)Left.fs.Length;
                    int numBytesRead = 0;
                    while (numBytesToRead > 0) {
                        // Read may return anything from 0 to numBytesToRead.
                        int n = Left.fs.Read(bytes, 0, bytes.Length);
                        // Break when the end of the file is reached.
                        if (n == 0) {
                            break;
                        }

                        FMerge.fs.Write(bytes, 0, n);
                        numBytesRead += n;
                        numBytesToRead -= n;
                    }
                }
                FMerge.fs.Flush();
                return FMerge;
            }
            if (Left.fs.Length > 0) {
                Left.fs.Position = 0;         
            }
            if (Right.fs.Length > 0) {
                Right.fs.Position = 0;
            }
            
            //Склеивание
            if (Left.fs.Length > 0 && Right.fs.Length > 0) {
                MyRecord ML = new MyRecord(ref Left.br);
                MyRecord MR = new MyRecord(ref Right.br);
                long l = (long)Left.fs.Position;
                long r = (long)Right.fs.Position;

                while (l <= Left.fs.Length && r <= Right.fs.Length) {
                    //Если время (Time) в левом меньше, чем в правом, пишем его
                    if (ML.Time < MR.Time) {
                        FMerge.bw.Write(ML.ToArr());
                        if (l < Left.fs.Length) {
                            ML = new MyRecord(ref Left.br);
                            l = (long)Left.fs.Position;
                        }
                        else {
                            // Left exhausted: push l past the end and rewind the right reader one
                            // record, because MR was read but not yet written.
                            l++;
                            Right.fs.Position -= MyRecord.ELEM_SIZE;
                            r = (long)Right.fs.Position;
                        }
                    }
                    else
                        if (ML.Time > MR.Time) {
                            FMerge.bw.Write(MR.ToArr());
                            if (r < Right.fs.Length) {
                                MR = new MyRecord(ref Right.br);
                                r = (long)Right.fs.Position;
                            }
                            else {
                                // Right exhausted: the same step back is applied to the left
                                // reader.
                                r++;
                                Left.fs.Position -= MyRecord.ELEM_SIZE;
                                l = (long)Left.fs.Position;
                            }
                        }
                        else
                            // Если SBL в левом меньше (либо одинаковы), чем в правом, пишем левый
                            if (ML.SBLID <= MR.SBLID) {
                                // On equal time and SBLID, the left record goes first, keeping the
                                // earlier chunk's record ahead.
                                FMerge.bw.Write(ML.ToArr());
                                if (l < Left.fs.Length) {
                                    ML = new MyRecord(ref Left.br);
                                    l = (long)Left.fs.Position;
                                }
                                else {
                                    l++;
                                    Right.fs.Position -= MyRecord.ELEM_SIZE;
                                    r = (long)Right.fs.Position;
                                }
                            }
                            else
                                if (ML.SBLID > MR.SBLID) {
                                    FMerge.bw.Write(MR.ToArr());
                                    //проверяем на конец
                                    if (r < Right.fs.Length) {
                                        MR = new MyRecord(ref Right.br);
                                        r = (long)Right.fs.Position;
                                    }
                                    else {
                                        r++;
                                        Left.fs.Position -= MyRecord.ELEM_SIZE;
                                        l = (long)Left.fs.Position;
                                    }
                                }
                }
            }

            //Если остатки
            if (Left.fs.Position < Left.fs.Length) {
                // Writes the leftover records of the unfinished side, including its stepped-back
                // head; if one input was empty, the other is copied from its start.
                FMerge.bw.Write(Left.br.ReadBytes((int)(Left.fs.Length - Left.fs.Position)));
            }
            if (Right.fs.Position < Right.fs.Length) {
                FMerge.bw.Write(Right.br.ReadBytes((int)(Right.fs.Length - Right.fs.Position)));
            }
            FMerge.fs.Flush();

            return FMerge;
        }

        /// <summary>
        /// Time-ordered counterpart of SortTMI_byParam, with the same chunking and pairwise merging
        /// but using MyFile.SortFile and MergeSelves2. The result is renamed to TEMP_DIR plus the
        /// KDR name without its extension plus _sorted.bin, and that full path is returned.
        /// </summary>
        public string SortTMI_(string SourceFileName, int NumOfBufFiles, string KDRFileName) {
            DateTime t0 = DateTime.Now;
            string SourceFile = SourceFileName;
            MAX_FILES = NumOfBufFiles;
            //Открываем файл для считывания
            MyFile Source = new MyFile(SourceFile, FileMode.Open);
            //столько записей помещается в файле
            MAX_ARR_SIZE = Source.fs.Length / MyRecord.ELEM_SIZE;
            MyFile F = null;

            // Chunk size in bytes, in whole records, rounded up so that all records fit in
            // MAX_FILES chunks. For example, 7 records over 2 files gives 4 records in the first
            // chunk and 3 in the second.
            FILE_LEN = Convert.ToInt32(Math.Ceiling((double)MAX_ARR_SIZE / MAX_FILES)) * MyRecord.ELEM_SIZE; //Длина файла
            FileArr bufferFiles = new FileArr();

            //Нарезка на файлы и сортировка сразу же
            if (LOG_TO_CONSOLE) {
                Console.WriteLine("Разбиваем на файлы и сортируем:");
            }
            for (int i = 0; i < MAX_FILES; i++) {
                bufferFiles.Add(new MyFile(Settings.TEMP_DIR + "tmp_" + i + ".bin", FileMode.Create));
                Source.fs.Position = i * FILE_LEN;
                if (LOG_TO_CONSOLE) {
                    Console.WriteLine("{0}\t-\t{1}\t{2}", Source.fs.Position, (i + 1) * FILE_LEN,
                        bufferFiles[i].fs.Name);
                }


                if ((i + 1) * FILE_LEN < Source.fs.Length) {
                    for (long j = i * FILE_LEN; j < (i + 1) * FILE_LEN; j++) {
                        bufferFiles[i].bw.Write(Source.br.ReadByte());
                    }
                }
                else {
                    for (long j = i * FILE_LEN; j < Source.fs.Length; j++) {
                        bufferFiles[i].bw.Write(Source.br.ReadByte());
                    }
                }
                bufferFiles[i].fs.Flush();

                // Replaces the list slot with whatever file object SortFile leaves in F.
                F = bufferFiles[i];
                bufferFiles.RemoveAt(i);
                MyFile.SortFile(ref F);
                bufferFiles.Insert(i, F);
            }

            //склеим
            int buffer_i = 0;
            FileArr buffer_files = new FileArr();
            while (bufferFiles.Count > 1) {
                // Pairs up the files; a null partner for an odd count means the last file passes
                // through as a copy.
                if (bufferFiles.Count % 2 != 0 && bufferFiles.Count > 0) {
                    bufferFiles.Add(null);
                }

                for (int i = 0; i < bufferFiles.Count; i += 2) {
                    DateTime t = DateTime.Now;
                    string str = "";
                    if (bufferFiles[i] != null) {
                        FileInfo FI = new FileInfo(bufferFiles[i].fs.Name);
                        str += FI.Name + " (" + (bufferFiles[i].fs.Length / 1024) + " kbytes) ";
                    }
                    if (bufferFiles[i + 1] != null) {
                        FileInfo FI = new FileInfo(bufferFiles[i + 1].fs.Name);
                        if (bufferFiles[i] != null) {
                            str += "+ ";
                        }

                        str += FI.Name + " (" + (bufferFiles[i + 1].fs.Length / 1024) + " kbytes)";
                    }
                    str += " -> ";
                    if (LOG_TO_CONSOLE) {
                        Console.Write(str + "buf_" + buffer_i + ".bin" + "\t");
                    }

                    // Output goes to buf_N.bin relative to the working directory, while the final
                    // rename moves the result into TEMP_DIR.
                    buffer_files.Add(MergeSelves2(bufferFiles[i], bufferFiles[i + 1], "buf_" + buffer_i + ".bin"));
                    if (DELETE_TEMP) {
                        if (bufferFiles[i] != null) {
                            bufferFiles[i].Close_and_Delete();
                        }
                        if (bufferFiles[i + 1] != null) {
                            bufferFiles[i + 1].Close_and_Delete();
                        }
                    }
                    buffer_i++;
                    if (LOG_TO_CONSOLE) {
                        Console.Write(DateTime.Now - t + "\n");
                    }
                }
                bufferFiles.Clear();
                bufferFiles.AddRange(buffer_files);
                buffer_files.Clear();
            }
            if (LOG_TO_CONSOLE) {
                Console.WriteLine("Завершено");
            }
            // Holds the name of the single remaining file, which is renamed below.
            var kdrSortedFileName = string.Empty;
            foreach (MyFile itemm in bufferFiles) {
                kdrSortedFileName = itemm.fs.Name;
                itemm.fs.Close();
            }
            if (F != null) {
                F.Close();
            }
            Source.Close();
            if (LOG_TO_CONSOLE) {
                Console.WriteLine("Время работы: " + (DateTime.Now - t0));
            }
            if (LOG_TO_CONSOLE) {
                Console.ReadKey(true);
            }


            var val = new FileInfo(KDRFileName);
            var kdrTime = new FileInfo(Settings.TEMP_DIR + val.Name.Substring(0, val.Name.LastIndexOf(val.Extension, StringComparison.Ordinal)) + "_sorted.bin");
           
            // Deletes any earlier result first, because FileInfo.MoveTo throws if the destination
            // exists.
            if (kdrTime.Exists) {
                kdrTime.Delete();
            }
            FileInfo fa;
            fa = new FileInfo(kdrSortedFileName);
            fa.MoveTo(Settings.TEMP_DIR + val.Name.Substring(0, val.Name.LastIndexOf(val.Extension, StringComparison.Ordinal)) + "_sorted.bin");
            kdrSortedFileName = fa.FullName;

            return kdrSortedFileName;
        }

        /// <summary>
        /// Sorts in memory per chunk, then does one k-way merge. Chunks are cut at whole records.
        /// </summary>
        public string SortTMI_OneTime(string SourceFileName, int NumOfBufFiles, string KDRFileName) {
            // Unlike the other sorts, this one works through FileStream directly, leaves the
            // static fields untouched and prints its run time whether or not logging is on.
            var sortingTime = DateTime.Now;

            var stream = File.Open(SourceFileName, FileMode.Open);
            var streamLenght = stream.Length;
            // Records per chunk are rounded up. For example, 100 records over 3 files gives 34
            // records, 816 bytes.
            var packLenght = (int)Math.Ceiling((double)(streamLenght / MyRecord.ELEM_SIZE) / NumOfBufFiles) * MyRecord.ELEM_SIZE;
            // The chunk files stay open from here to the end, through the sort pass and then the
            // merge.
            var bufferFiles = new List<FileStream>(NumOfBufFiles);
            // One buffer the size of a whole chunk is reused for every read.
            var packBuffer = new byte[packLenght];

            //Делим поток на части и сортируем
            for (var i = 0; i < NumOfBufFiles; i++) {
                // Each read continues where the previous chunk stopped. readCount may be less than
                // packLenght for the last chunk and is 0 once the source is used up, which gives
                // an empty file.
                var readCount = stream.Read(packBuffer, 0, packLenght);
                var buffer_file = new FileStream(Path.Combine(Settings.TEMP_DIR, "tmp_" + i + ".bin"), FileMode.Create);
                buffer_file.Write(packBuffer, 0, readCount);
                buffer_file.Flush();
                bufferFiles.Add(buffer_file);
            }
            stream.Close();

            foreach (var fileStream in bufferFiles) {
                // The capacity is only a hint; a short last chunk simply yields fewer records.
                var recordList = new List<MyRecord>(packLenght / MyRecord.ELEM_SIZE);
                var reader = new BinaryReader(fileStream);
                // The stream is at its end after writing, so it is rewound before the records are
                // read back.
                fileStream.Seek(0, SeekOrigin.Begin);
                while (fileStream.Position < fileStream.Length) {
                    recordList.Add(new MyRecord(ref reader));
                }
                // List.Sort orders the records by MyRecord's own comparison; it is not a stable
                // sort, so equal records may change order.
                recordList.Sort();
                // Writing the same records back from the start overwrites the chunk in place; the
                // length does not change, so no truncate is needed.
                fileStream.Seek(0, SeekOrigin.Begin);
                foreach (var rec in recordList) {
                    fileStream.Write(rec.ToArr(), 0, MyRecord.ELEM_SIZE);
                }
                fileStream.Flush();
                // Rewound so the merge below starts at the first sorted record.
                fileStream.Seek(0, SeekOrigin.Begin);
            }
            var Val = new FileInfo(KDRFileName);
            // FileMode.Create overwrites any file already at this output path.
            var outFile = Path.Combine(Settings.TEMP_DIR, Val.Name.Substring(0, Val.Name.LastIndexOf(Val.Extension, StringComparison.Ordinal)) + "_sorted.bin");


            //Склеиваем все файлы
            var outFileSort = new FileStream(outFile, FileMode.Create);
            // Each BinFile gets its index as Number, so minFileId can index binarFiles directly;
            // the first record of each file is preloaded as its head.
            var binarFiles = new BinFile[bufferFiles.Count];
            for (var i = 0; i < bufferFiles.Count; i++) {
                binarFiles[i] = new BinFile(i, bufferFiles[i]);
                binarFiles[i].ReadRecord();
            }
            // minRecord is reset to null after each write, so every scan starts fresh; minFileId
            // is overwritten whenever minRecord is set.
            MyRecord minRecord = null;
            var minFileId = int.MaxValue;
            // Each pass scans every head and writes one record, so the merge costs about records
            // times files comparisons.
            while (true) {
                // isEmpty becomes true when at least one file still has a head record, and a scan
                // that finds none ends the loop.
                var isEmpty = false;
                foreach (var file in binarFiles) {
                    if (file.LastRecord == null) {
                        continue;
                    }
                    isEmpty = true;
                    if (minRecord == null) {
                        minRecord = file.LastRecord;
                        minFileId = file.Number;
                    }
                    else {
                        // Only a head for which IsLesser returns true replaces the minimum. The
                        // scan runs by ascending index, so the earliest file wins unless a later
                        // head tests as lesser.
                        if (file.LastRecord.IsLesser(minRecord)) {
                            minRecord = file.LastRecord;
                            minFileId = file.Number;
                        }
                    }
                }
                if (minRecord != null) {
                    outFileSort.Write(minRecord.ToArr(), 0, MyRecord.ELEM_SIZE);
                    minRecord = null;
                    // Only the file whose head was written advances; the others keep their heads
                    // for the next scan.
                    binarFiles[minFileId].ReadRecord();
                }
                if (!isEmpty) {
                    break;
                }
            }
            outFileSort.Flush();
            outFileSort.Close();

            // Names are gathered while the streams close, and then the chunk files are deleted;
            // the source file is left in place.
            var removeList = new List<string>(bufferFiles.Count);
            foreach (var fileStream in bufferFiles) {
                removeList.Add(fileStream.Name);
                fileStream.Close();
            }
            foreach (var fileName in removeList) {
                File.Delete(fileName);
            }
            Console.WriteLine("Время работы сортировки: " + (DateTime.Now - sortingTime));
            return outFile;
        }



        /// <summary>
        /// Variant driven by command-line style arguments. With two entries it sorts args[0] into
        /// args[1] chunks; otherwise it writes MAX_ARR_SIZE random records to source.bin and sorts
        /// those. Chunks are i.bin and merge outputs are bufN.bin, all in the working directory.
        /// The result stays in the last file left, which is 0.bin when there is one chunk.
        /// </summary>
        public void SortTMI_old(string[] args) {
            //Считывает файл, который передаёт параметром
            //Или файл со случайными значениями, обозначенными в FILE_LEN

            string SourceFile = "source.bin";
            MyFile Source;
            if (args.Length == 2) {
                SourceFile = args[0];
                MAX_FILES = Convert.ToInt32(args[1]);
                //Открываем файл для считывания
                Source = new MyFile(SourceFile, FileMode.Open);
                //столько записей помещается в файле
                MAX_ARR_SIZE = Source.fs.Length / MyRecord.ELEM_SIZE;
            }
            else {
                // FileMode.Create creates or empties source.bin; the random data written below is
                // then read back through the same stream.
                Source = new MyFile(SourceFile, FileMode.Create);
                // This sets the shared static switch, so logging and the final key wait stay on
                // for later calls too.
                LOG_TO_CONSOLE = true;
            }
            DateTime t0 = DateTime.Now;
            MyFile F = null;
            Random r = new Random();

            // With no arguments, MAX_ARR_SIZE and MAX_FILES keep their current values, which are
            // 1000000 and 200 unless an earlier call changed them.
            FILE_LEN = Convert.ToInt32(Math.Ceiling((double)MAX_ARR_SIZE / MAX_FILES)) * MyRecord.ELEM_SIZE; //Длина файла

            //если файл надо создать случайным образом заполнить
            if (args.Length != 2) {
                for (int i = 0; i < MAX_ARR_SIZE; i++) {
                    MyRecord rr = new MyRecord(r);
                    Source.bw.Write(rr.ToArr());
                }
            }
            // The flush pushes the buffered random records into the file before the chunk loop
            // seeks and reads.
            Source.bw.Flush();



            FileArr bufferFiles = new FileArr();


            //Нарезка на файлы и сортировка сразу же
            if (LOG_TO_CONSOLE) {
                Console.WriteLine("Разбиваем на файлы и сортируем:");
            }
            for (int i = 0; i < MAX_FILES; i++) {
                // Relative names, so the chunks land in the working directory rather than in
                // TEMP_DIR.
                bufferFiles.Add(new MyFile(i + ".bin", FileMode.Create));
                Source.fs.Position = i * FILE_LEN;
                if (LOG_TO_CONSOLE) {
                    Console.WriteLine("{0}\t-\t{1}\t{2}", Source.fs.Position, (i + 1) * FILE_LEN,
                        bufferFiles[i].fs.Name);
                }


                if ((i + 1) * FILE_LEN < Source.fs.Length) {
                    for (long j = i * FILE_LEN; j < (i + 1) * FILE_LEN; j++) {
                        bufferFiles[i].bw.Write(Source.br.ReadByte());
                    }
                }
                else {
                    for (long j = i * FILE_LEN; j < Source.fs.Length; j++) {
                        bufferFiles[i].bw.Write(Source.br.ReadByte());
                    }
                }
                bufferFiles[i].fs.Flush();

                F = bufferFiles[i];
                bufferFiles.RemoveAt(i);
                MyFile.SortFile(ref F);
                bufferFiles.Insert(i, F);
            }

            //склеим
            int buffer_i = 0;
            FileArr buffer_files = new FileArr();
            while (bufferFiles.Count > 1) {
                if (bufferFiles.Count % 2 != 0 && bufferFiles.Count > 0) {
                    bufferFiles.Add(null);
                }

                for (int i = 0; i < bufferFiles.Count; i += 2) {
                    DateTime t = DateTime.Now;
                    string str = "";
                    if (bufferFiles[i] != null) {
                        FileInfo FI = new FileInfo(bufferFiles[i].fs.Name);
                        str += FI.Name + " (" + (bufferFiles[i].fs.Length / 1024) + " kbytes) ";
                    }
                    if (bufferFiles[i + 1] != null) {
                        FileInfo FI = new FileInfo(bufferFiles[i + 1].fs.Name);
                        if (bufferFiles[i] != null) {
                            str += "+ ";
                        }

                        str += FI.Name + " (" + (bufferFiles[i + 1].fs.Length / 1024) + " kbytes)";
                    }
                    str += " -> ";
                    if (LOG_TO_CONSOLE) {
                        Console.Write(str + "buf" + buffer_i + ".bin" + "\t");
                    }

                    // Uses the time-then-SBLID merge, matching the SortFile call used for the
                    // chunks.
                    buffer_files.Add(MergeSelves2(bufferFiles[i], bufferFiles[i + 1], "buf" + buffer_i + ".bin"));
                    if (DELETE_TEMP) {
                        if (bufferFiles[i] != null) {
                            bufferFiles[i].Close_and_Delete();
                        }
                        if (bufferFiles[i + 1] != null) {
                            bufferFiles[i + 1].Close_and_Delete();
                        }
                    }
                    buffer_i++;
                    if (LOG_TO_CONSOLE) {
                        Console.Write(DateTime.Now - t + "\n");
                    }
                }
                bufferFiles.Clear();
                bufferFiles.AddRange(buffer_files);
                buffer_files.Clear();
            }
            if (LOG_TO_CONSOLE) {
                Console.WriteLine("Завершено");
            }
            // No path is returned; the sorted data stays in the last remaining file.
            foreach (MyFile itemm in bufferFiles) {
                itemm.fs.Close();
            }
            if (F != null) {
                F.Close();
            }
            Source.Close();
            if (LOG_TO_CONSOLE) {
                Console.WriteLine("Время работы: " + (DateTime.Now - t0));
            }
            if (LOG_TO_CONSOLE) {
                Console.ReadKey(true);
            }
        }
        
        /// <summary>
        /// Cursor over one sorted chunk for the all-at-once merge; it holds a reader on the stream
        /// and exposes the current head record.
        /// </summary>
        private class BinFile
        {
            public int Number {
                get { return _number; }
            }

            /// <summary>
            /// Null once the stream has no more data; the merge skips such files.
            /// </summary>
            public MyRecord LastRecord
            {
                get { return _last_record; }
            }

            private int _number;
            private FileStream _file;
            private MyRecord _last_record;
            private BinaryReader _reader;

            public BinFile(int number, FileStream file)
            {
                _number = number;
                _file = file;
                _reader = new BinaryReader(_file);
            }

            /// <summary>
            /// Advances the head by reading the next record at the current position, or sets it to
            /// null at the end of the stream. It must be called once before the first scan.
            /// </summary>
            public void ReadRecord()
            {
                if (_file.Position < _file.Length) {
                    _last_record = new MyRecord(ref _reader);
                }
                else {
                    _last_record = null;
                }
            }
        }
    }
}
