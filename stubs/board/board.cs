// Stand-in for board.php, the show board's server: a small working replacement on SQLite.
// GET /board/board.php?r=9$<sql>$1 runs <sql> on the SQLite file. A result whose only value is a BLOB is answered with
// its raw bytes, any other with *OKI* and its rows (fields joined by ^, rows by %%), an SQL error with its message alone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

public class board
{
    public static HttpListener start(int port, string file)
    {
        string db = "Data Source=" + file;
        run(db, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/board/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                string q = WebUtility.UrlDecode(c.Request.Url.Query);
                int first = q.IndexOf('$'), last = q.LastIndexOf('$');
                byte[] answer;
                try { answer = run(db, q.Substring(first + 1, last - first - 1)); }
                catch (Exception e) { answer = Encoding.UTF8.GetBytes(e.Message); }
                try { c.Response.OutputStream.Write(answer); c.Response.Close(); }
                catch (Exception) { }
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static byte[] run(string db, string sql)
    {
        using var connection = new SqliteConnection(db);
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = sql;
        var rows = new List<string>();
        object only = null;
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var fields = new string[reader.FieldCount];
                for (int i = 0; i < fields.Length; i++) fields[i] = Convert.ToString(reader.GetValue(i));
                rows.Add(string.Join("^", fields));
                if (fields.Length == 1) only = reader.GetValue(0);
            }
        }
        if (rows.Count == 1 && only is byte[] bytes) return bytes;
        return Encoding.UTF8.GetBytes("*OKI*" + string.Join("%%", rows));
    }

    static void Main(string[] args)
    {
        string file = args.Length > 0 ? args[0] : "board.db";
        int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
        start(port, file);
        Console.WriteLine($"board.php stand-in on http://localhost:{port}/board/board.php, data in {file}");
        Thread.Sleep(Timeout.Infinite);
    }
}
