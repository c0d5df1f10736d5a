using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class tests
{
    const string nowhere = "http://localhost:1/board/board.php";

    /// <summary>
    /// Saves the schedule and stamp before the scene is built, then runs one frame with no key. The
    /// default address is localhost port 1, where the tests run no server.
    /// </summary>
    static main start(string datas, string url = nowhere, int stamp = 0)
    {
        PlayerPrefs.SetString("datas", datas);
        PlayerPrefs.SetInt("stamp", stamp);
        PlayerPrefs.Save();
        main m = player.scene(url);
        player.frame(m, null);
        return m;
    }

    /// <summary>
    /// Runs the first frame with the given key, then empty frames every 30 ms until the condition
    /// holds or the time is up. It returns the condition's last value, so a timeout fails the
    /// Assert.True.
    /// </summary>
    static bool frames(main m, Func<bool> until, KeyCode? key = null, int seconds = 15)
    {
        player.frame(m, key);
        for (DateTime end = DateTime.Now.AddSeconds(seconds); !until() && DateTime.Now < end; player.frame(m, null)) Thread.Sleep(30);
        return until();
    }

    static string show(int id, string name, int room, string dh, string rest = "1^^long^short^0102")
    {
        return $"{id}^{name}^{room}^2022-07-07 {dh}^{rest}";
    }

    [Fact]
    public void saved_schedule_shows_the_next_show_without_server()
    {
        // Matin comes second in the list but is the one expected, so the choice goes by time, not
        // list order. The clock starts at 11:20:00 on that date (see keys_move_the_clock).
        main m = start(show(1, "Soir", 1, "20:30:00") + "%%" + show(2, "Matin", 1, "11:30:00"));
        Assert.True(m.normaltemplate.activeSelf);
        Assert.Equal("Matin", m.showtitle.text);
        Assert.Equal("11:30", m.showhour.text);
        Assert.Equal("Tel. réservations : 0102", m.showtel.text);
        Assert.Equal("short", m.showshortdesc.text);
        Assert.Equal("long", m.showlongdesc.text);
    }

    [Fact]
    public void rules_of_the_next_show()
    {
        main m = start(string.Join("%%",
            show(1, "Passé", 1, "11:17:00"),
            show(2, "Autre salle", 0, "11:25:00"),
            "3^Exclu^1^2022-07-05 11:40:00^3^2022-07-07^l^s^t",
            "4^Court^1^2022-07-07 11:22:00^1^^l^s",
            "5^Répété^1^2022-07-04 12:40:00^4^2022-07-05;2022-07-06^l^s^t"));
        // Répété, dated three days earlier and starting last, is the only one of the five records
        // expected to be shown.
        Assert.Equal("Répété", m.showtitle.text);
        Assert.Equal("LA CAISSE OUVRIRA A : 11:40", m.statuscaisse.text);
        Assert.Equal(new Color32(128, 128, 0, 255), m.statuscaisse.color);

        m = start(show(6, "Commencé", 1, "11:19:00"));
        Assert.Equal("Commencé", m.showtitle.text);
        Assert.Equal("CAISSE OUVERTE", m.statuscaisse.text);
        Assert.Equal(new Color32(0, 128, 0, 255), m.statuscaisse.color);

        // One show is in another room and the other is on the next day, so the closed template is
        // expected.
        m = start(show(7, "Autre salle", 2, "15:00:00") + "%%" + show(8, "Demain", 1, "11:30:00").Replace("07-07", "07-08"));
        Assert.True(m.closetemplate.activeSelf);
        Assert.False(m.normaltemplate.activeSelf);
    }

    [Fact]
    public void arrows_switch_the_box_office()
    {
        // Starting from Z, RightArrow gives O. Two LeftArrows go through Z back to B, and one more
        // wraps round to O, so the arrows cycle through three rooms.
        main m = start(string.Join("%%", show(1, "B", 0, "13:00:00"), show(2, "Z", 1, "13:00:00"), show(3, "O", 2, "13:00:00")));
        player.frame(m, KeyCode.RightArrow);
        Assert.Equal(("CAISSE STUDIO O", "CAISSE STUDIO O", "O"), (m.nomcaisse.text, m.nomcaisse2.text, m.showtitle.text));
        Assert.Equal(new Color32(115, 245, 115, 162), m.caissecolor.color);
        player.frame(m, KeyCode.LeftArrow);
        player.frame(m, KeyCode.LeftArrow);
        Assert.Equal(("CAISSE STUDIO B", "B"), (m.nomcaisse.text, m.showtitle.text));
        player.frame(m, KeyCode.LeftArrow);
        Assert.Equal(("CAISSE STUDIO O", "O"), (m.nomcaisse.text, m.showtitle.text));
    }

    [Fact]
    public void keys_move_the_clock()
    {
        main m = start(show(1, "Matin", 1, "11:30:00") + "%%" + show(2, "Midi", 1, "13:00:00"));
        Assert.Equal(("11:20:00", "jeudi 7 juillet 2022", "Matin"), (m.hour.text, m.date.text, m.showtitle.text));
        // PageUp moves the clock forward an hour (11:20:00 to 12:20:00) and DownArrow moves it
        // back a minute (12:19:00). Real time then has to add one second within 3 s.
        player.frame(m, KeyCode.PageUp);
        Assert.Equal(("12:20:00", "12:20:00", "jeudi 7 juillet 2022", "Midi"), (m.hour.text, m.hour2.text, m.date2.text, m.showtitle.text));
        player.frame(m, KeyCode.DownArrow);
        Assert.Equal("12:19:00", m.hour.text);
        Assert.True(frames(m, () => m.hour.text == "12:19:01", seconds: 3));
    }

    const string png = "x'89504E470D0A1A0A0000000D49484452'";

    /// <summary>
    /// Port 0 lets the system pick a free port. It is released before board.start binds it, so
    /// another process could take it in between.
    /// </summary>
    static int freeport()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static string address(int port)
    {
        return $"http://localhost:{port}/board/board.php";
    }

    static string sql(int port, string statement)
    {
        return new HttpClient().GetStringAsync(address(port) + $"?r=9${Uri.EscapeDataString(statement)}$1").Result;
    }

    [Fact]
    public void sync_downloads_a_new_schedule_and_survives_a_bad_answer()
    {
        int port = freeport();
        // The temporary file starts empty, and board.start creates the tables from schema.sql.
        HttpListener listener = board.start(port, Path.GetTempFileName());
        sql(port, "drop table prstamp; insert into prshows values (4, 'Nouveau', 1, '2022-07-07 12:00:00', 1, '', 'l', 's', 't', null)");
        var errors = new StringWriter();
        TextWriter stderr = Console.Error;
        // Console.Error is shared by the whole process, so it is restored in finally even when an
        // assertion fails.
        Console.SetError(errors);
        try
        {
            main m = start(show(3, "Ancien", 1, "12:00:00"), address(port), 1);
            Assert.True(frames(m, () => errors.ToString().Contains("no such table: prstamp")));
            Assert.Equal("Ancien", m.showtitle.text);

            // A stamp of 2 on the server, above the saved 1, is expected to bring the new schedule
            // and to be saved with it.
            sql(port, "create table prstamp(value integer); insert into prstamp values (2)");
            Assert.True(frames(m, () => m.showtitle.text == "Nouveau"));
            Assert.Equal(2, PlayerPrefs.GetInt("stamp", 0));
            Assert.StartsWith("4^Nouveau^1^", PlayerPrefs.GetString("datas", ""));
        }
        finally
        {
            Console.SetError(stderr);
            listener.Stop();
        }
    }

    [Fact]
    public void picture_of_the_show_and_a_failed_download()
    {
        int port = freeport();
        string file = Path.GetTempFileName();
        HttpListener listener = board.start(port, file);
        sql(port, $"insert into prshows values (1, 'Image', 1, '2022-07-07 11:30:00', 1, '', 'l', 's', 't', {png}),"
            + " (2, 'Texte', 1, '2022-07-07 12:30:00', 1, '', 'l', 's', 't', x'3C68746D6C3E'),"
            + $" (3, 'Encore', 1, '2022-07-07 13:30:00', 1, '', 'l', 's', 't', {png})");
        main m = start(string.Join("%%", show(1, "Image", 1, "11:30:00"), show(2, "Texte", 1, "12:30:00"), show(3, "Encore", 1, "13:30:00")),
            address(port));
        Assert.True(frames(m, () => m.showvisual.enabled && m.showvisual.texture != null));
        // PageUp moves to the 12:30 show. Its refused picture is expected to clear the texture and
        // hide the image.
        Assert.True(frames(m, () => m.showvisual.texture == null, KeyCode.PageUp));
        Assert.Equal("Texte", m.showtitle.text);
        Assert.False(m.showvisual.enabled);
        Assert.True(frames(m, () => m.showvisual.enabled, KeyCode.PageDown));
        Assert.Equal("Image", m.showtitle.text);

        // The server is away when the next pictures are asked for: the board asks again at its next round.
        listener.Stop();
        // Two jumps are made while the server is down, followed by a second of frames, so those
        // requests fail.
        player.frame(m, KeyCode.PageUp);
        frames(m, () => false, KeyCode.PageUp, 1);
        // Restarted on the same file, the server again holds the pictures.
        listener = board.start(port, file);
        Assert.True(frames(m, () => m.showvisual.enabled && m.showvisual.texture != null));
        Assert.Equal("Encore", m.showtitle.text);
        listener.Stop();
    }
}
