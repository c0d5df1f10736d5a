// The Unity player's part: builds main's scene in code, calls Start, runs the frames, reads keys from standard input and prints the board.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

public class player
{
    /// <summary>
    /// Names of main's fields that scene leaves unset, in addition to every field of type string.
    /// </summary>
    static string[] unused = { "debug", "template1", "template2", "templated" };

    public static main scene(string url)
    {
        main m = new GameObject().AddComponent<main>();
        // Every public field of main gets a new instance of its own type. Activator.CreateInstance
        // uses the parameterless constructor, so a field type without one makes scene throw before
        // Start runs.
        foreach (var f in typeof(main).GetFields())
        {
            if (f.FieldType != typeof(string) && Array.IndexOf(unused, f.Name) < 0)
                f.SetValue(m, Activator.CreateInstance(f.FieldType));
        }
        // The URL is set after the fields are filled and before Start, so Start already sees it.
        m.boardurl = url;
        // call writes any exception to standard error instead of letting it end the player. The
        // tests read those lines from Console.Error.
        call(() => m.SendMessage("Start"));
        return m;
    }

    public static void frame(main m, KeyCode? key)
    {
        // The key lasts for this one frame only: the next frame passes null and clears it.
        Input.pressed = key;
        call(() => m.SendMessage("Update"));
        // Coroutines advance after Update, one step per frame.
        call(m.StepCoroutines);
    }

    static void call(Action a)
    {
        try { a(); }
        catch (Exception e) { Console.Error.WriteLine(e); }
    }

    static string board(main m)
    {
        string s = "";
        // Only visible templates are printed. If both are visible, both parts appear one after the
        // other.
        if (m.normaltemplate.activeSelf)
            s += $"{m.hour.text}  {m.date.text}\n{m.nomcaisse.text} {m.caissecolor.color}\n{m.statuscaisse.text} {m.statuscaisse.color}\n"
                + $"{m.showtitle.text}  {m.showhour.text}  {m.showtel.text}\n{m.showshortdesc.text}\n{m.showlongdesc.text}\npicture: {(m.showvisual.enabled ? "shown" : "none")}\n";
        if (m.closetemplate.activeSelf)
            s += $"{m.hour2.text}  {m.date2.text}\n{m.nomcaisse2.text}  (closed)\n";
        return s;
    }

    static void Main(string[] args)
    {
        main m = scene(args.Length > 0 ? args[0] : "http://localhost:8080/board/board.php");
        var keys = new ConcurrentQueue<KeyCode>();
        bool ended = false;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // TryParse also accepts numbers, so "42" parses, but IsDefined rejects it because
                // no KeyCode has that value.
                if (Enum.TryParse(line.Trim(), out KeyCode k) && Enum.IsDefined(k)) keys.Enqueue(k);
                else Console.Error.WriteLine("unknown key: " + line);
            }
            // Frames keep running after input closes, until every queued key has been used, one
            // key per frame of about 33 ms.
            ended = true;
        }) { IsBackground = true }.Start();

        string last = "";
        while (!ended || !keys.IsEmpty)
        {
            frame(m, keys.TryDequeue(out KeyCode k) ? k : null);
            string b = board(m);
            // The board is printed only when its text differs from the last print.
            if (b != last) Console.WriteLine(last = b);
            Thread.Sleep(33);
        }
    }
}
