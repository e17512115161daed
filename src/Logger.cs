/*
 * Queues timestamped messages from any thread under a lock and writes them to logger.txt in the
 * application's data folder, truncating that file on Start. Start runs the writer loop
 * asynchronously through BeginInvoke. Each pass of the loop drains the queue, flushes and sleeps
 * 100 ms, until Stop sets the flag and the loop closes the file.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using System.Collections.Generic;

public static class Logger
{
  static Queue<string> _queue = new Queue<string>();
  static StreamWriter _writer;
  static bool _stop = false;

  public static void Start()
  {
    _writer = new StreamWriter(Path.Combine(Application.dataPath, "logger.txt"), false, Encoding.UTF8);
    _stop = false;

    _method.BeginInvoke(null, null);
  }

  public static void Log(string message, params object[] args)
  {
    Log(string.Format(message, args));
  }

  public static void Log(string message)
  {
    lock (_queue)
    {
      _queue.Enqueue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff - ") + message);
    }
  }

  public static void Stop()
  {
    _stop = true;
  }

  static Action _method = Write;
  static void Write()
  {
    while (!_stop)
    {
      while (_queue.Count > 0)
      {
        string s;
        lock (_queue)
        {
          s = _queue.Dequeue();
        }
        _writer.WriteLine(s);
      }
      _writer.Flush();
      Thread.Sleep(100);
    }

    if (_writer != null)
      _writer.Close();
  }
}
