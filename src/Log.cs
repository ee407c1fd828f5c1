/*
 * A process-wide static log that appends timestamped lines to a daily text file and also forwards
 * each line to any registered callbacks. Init opens the file and starts a background worker that
 * flushes it on a timer. Write and Close then use the file, and both must come after Init. The app
 * thread and the flush worker share the writer and the initiated flag, so every touch of the
 * writer happens under one lock. Close stops the worker, writes a closing banner and closes the
 * file; any later Write does nothing.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;


public static class Log
{
    private static List<Action<string>> _form_writers = new List<Action<string>>();

    /// <summary>
    /// Объект сохранения
    /// </summary>
    private static StreamWriter _sw;

    /// <summary>
    /// Журнал пишут поток приложения и фоновый процесс сохранения, поэтому обращения к _sw идут под этой блокировкой
    /// </summary>
    private static readonly object _sw_lock = new object();

    /// <summary>
    /// Фоновый процесс сохранения файла
    /// </summary>
    private static BackgroundWorker _flush_worker = new BackgroundWorker()
    {
        WorkerReportsProgress = false,
        WorkerSupportsCancellation = true
    };

    private static DoWorkEventHandler dg;

    /// <summary>
    /// Как часто будет сохранятся файл
    /// </summary>
    static TimeSpan _flush_frequency = TimeSpan.FromSeconds(3);

    static bool _is_initiated = false;


    /// <summary>
    /// Инициализация журнала
    /// </summary>
    public static void Init()
    {
        var date = DateTime.Now;
        // Files are grouped by month, for example ./logs/yyyy-MM/log_yyyy-MM-dd.txt, relative to
        // the current working directory.
        var path = Path.Combine("./logs", date.ToString("yyyy-MM"));

        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        var date_path = Path.Combine(path, string.Format("log_{0:yyyy-MM-dd}.txt", date));

        // Opened in append mode, so restarting on the same day adds to the existing file. Text is
        // encoded with code page 1251.
        _sw = new StreamWriter(date_path, true, Encoding.GetEncoding(1251));
        _is_initiated = true;

        Write("==========================================Начало работы======================================");

        _flush_worker.DoWork += (sndr, eargs) =>
        {
            var wrkr = sndr as BackgroundWorker;
            Stopwatch sw = new Stopwatch();

            TimeSpan _tmp_freq;

            do
            {
                sw.Restart();
                Flush();
                // The wait is the interval minus the time the flush took. With a 3 s interval and
                // a 0.2 s flush, the worker waits 2.8 s; if the flush ran longer than the
                // interval, it waits 1 s.
                _tmp_freq = (_flush_frequency - sw.Elapsed);

                if (_tmp_freq.TotalSeconds < 0)
                    _tmp_freq = TimeSpan.FromSeconds(1);

                // Returns early once cancellation is requested, so the loop ends soon after Close
                // instead of sleeping out the full interval.
                SpinWait.SpinUntil(() => wrkr.CancellationPending, _tmp_freq);

            } while (!wrkr.CancellationPending) ;
        };

        _flush_worker.RunWorkerAsync();
    }

    /// <summary>
    /// Flush by _flush_frequency
    /// </summary>
    private static void Flush()
    {
        // Skips the flush if there is no writer yet or its stream can no longer be written.
        lock (_sw_lock)
            if (_sw != null && _sw.BaseStream != null && _sw.BaseStream.CanWrite)
                _sw.Flush();
    }

    public static void Add_Writer(Action<string> action)
    {
        // Delegates are compared by equality, so the same method on the same target is registered
        // only once.
        if (!_form_writers.Contains(action))
            _form_writers.Add(action);
    }

    /// <summary>
    /// Записать сообщение
    /// </summary>
    /// <param name="mes"></param>
    public static void Write(string mes)
    {
        // Messages sent before Init or after Close are dropped and never reach the callbacks.
        if (!_is_initiated) return;

        string dmes= string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, mes);

        lock (_sw_lock)
        {
            // Close may have run since the check above.
            if (!_is_initiated) return;
            _sw.WriteLine(dmes);
        }

        // Callbacks run outside the lock, so a slow callback does not hold up the flush worker.
        foreach (var item in _form_writers)
        {
            try
            {
                item(dmes);
            }
            catch (Exception ex)
            {
                // A failing callback is recorded in the file, and the remaining callbacks still
                // run.
                lock (_sw_lock)
                    if (_is_initiated)
                        _sw.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} Ошибка при вызове внешней функции лоигрования: {1}", DateTime.Now, ex));
            }
        }
    }

    /// <summary>
    /// Закрыть файл
    /// </summary>
    public static void Close()
    {
        // Only requests cancellation; the worker sees it at its next wait. The banner is still
        // written because the file stays open until the lock below.
        _flush_worker.CancelAsync();        
        Write("======================================Завершение работы======================================\n\n");
        lock (_sw_lock)
        {
            _sw.Flush();
            _sw.Close();
            // The flag is cleared inside the lock, so the re-check in Write cannot write to a
            // closed writer.
            _is_initiated = false;
        }
    }
}
