/*
 * Drives a portrait display for one of three studios, showing a running clock, the next show of
 * the day in the selected studio and whether its desk is open. Update polls a web board every ten
 * seconds for a change stamp. When the stamp differs, it downloads the show list, caches it in
 * PlayerPrefs and calls parse(). parse() expands each show record into daily occurrences and calls
 * fill(), which uses sort() to order the upcoming occurrences. The download coroutines only set
 * webresult, webdata and webbindata, and Update's webphase state machine reads those fields to
 * choose its next step.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;

public class main : MonoBehaviour
{
    public Text debug;
    public TextMeshProUGUI hour;
    public TextMeshProUGUI hour2;
    public TextMeshProUGUI date;
    public TextMeshProUGUI date2;
    public RectTransform RC;
    public GameObject template1;
    public GameObject template2;
    public GameObject templated;
    public TextMeshProUGUI showtitle;
    public TextMeshProUGUI showtel;
    public TextMeshProUGUI showhour;
    public TextMeshProUGUI showshortdesc;
    public TextMeshProUGUI showlongdesc;
    public RawImage showvisual;
    public GameObject normaltemplate;
    public GameObject closetemplate;
    public TextMeshProUGUI nomcaisse;
    public TextMeshProUGUI nomcaisse2;
    public TextMeshProUGUI statuscaisse;
    public Image caissecolor;
    public string boardurl = "https://showboard.example/board/board.php";

    private int frametick;
    private Vector2 omin, omax;
    float vpos;

    /// <summary>
    /// Shared result flag set by the coroutines and polled by Update: 0 pending, 1 success, -1
    /// request failed, -2 reply without the expected marker or without data.
    /// </summary>
    int webresult;
    string webdata;
    byte[] webbindata;

    int expectedimageid;
    /// <summary>
    /// Stamp of the data currently cached in datas; rstamp holds the stamp just fetched from the
    /// board, and a mismatch triggers a full download.
    /// </summary>
    int stamp;
    /// <summary>
    /// Tick count from which the ten-second wait between board polls is measured.
    /// </summary>
    int lasttime;
    string datas;
    int rstamp;

    /// <summary>
    /// Studio index compared against oneshow.room in fill(); the arrow keys in Update cycle it and
    /// pick the matching label and colour.
    /// </summary>
    int thiscaisseis = 1;   //De 0 à 2

    /// <summary>
    /// One show as parsed from a board record; dhlist holds its computed occurrences after excluded
    /// days are removed.
    /// </summary>
    class oneshow
    {
        public int id;
        public string name;
        public int room;
        public System.DateTime firstdh;
        public uint repeat;
        public List<System.DateTime> excludeddates = new List<System.DateTime>();
        public byte[] img;
        public string ltext;
        public string stext;
        public string resa;
        public List<System.DateTime> dhlist = new List<System.DateTime>();
    }

    /// <summary>
    /// Indexes of one occurrence: shownum into shows, dhnum into that show's dhlist.
    /// </summary>
    struct showtime
    {
        public int shownum;
        public int dhnum;
    }
    
    List<oneshow> shows;
    string[] roomname = {   "STUDIO B",
                            "STUDIO Z",
                            "STUDIO O"};


    List<GameObject> addedg = new List<GameObject>();

    private int phase;
    /// <summary>
    /// Displayed clock; it is advanced by real elapsed time in Update and can be shifted by the
    /// keys.
    /// </summary>
    System.DateTime CURTIME;

    List<showtime> nextshows;

    // Start is called before the first frame update
    void Start()
    {
        // The clock starts from a fixed moment rather than the system time, and Update then moves
        // it forward at real speed.
        CURTIME = new System.DateTime(2022, 07, 07, 11, 20, 0);        //Mes tests

        omax = RC.offsetMax;
        omin = RC.offsetMin;

        // Baseline for the per-frame clock advance in Update.
        frametick = System.Environment.TickCount;

        // Fullscreen portrait resolution; the sleep timeout is disabled so the screen stays on.
        Screen.SetResolution(2160, 3840, true);
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        lasttime = System.Environment.TickCount;
        // Cached data from the last successful download is shown at once, before the first poll
        // ten seconds later.
        stamp = PlayerPrefs.GetInt("stamp", 0);
        datas = PlayerPrefs.GetString("datas", "");

        if (datas.Length > 0) parse();
    }

    /// <summary>
    /// Builds nextshows from occurrences dated today that are still upcoming and from every
    /// occurrence dated tomorrow, then orders them by date and time. A bubble sort swaps the first
    /// adjacent pair found out of order and restarts from the start, stopping after a pass with no
    /// swap.
    /// </summary>
    void sort(System.DateTime today) //today = jour actuel
    {
        System.DateTime nextday = new System.DateTime(today.Year, today.Month, today.Day);
        nextday += new System.TimeSpan(24, 0, 0);

        nextshows = new List<showtime>();

        for (int i = 0; i < shows.Count; i++)
        {
            for (int j = 0; j < shows[i].dhlist.Count; j++)
            {
                if (shows[i].dhlist[j].Year == today.Year)
                {
                    if (shows[i].dhlist[j].Month == today.Month)
                    {
                        if (shows[i].dhlist[j].Day == today.Day)
                        {
                            // The time fields are compared with the current time minus two
                            // minutes, so a show that has just started stays listed briefly; at
                            // 11:20:00 the reference is 11:18:00, and a show at 11:19 is kept
                            // because its minute 19 is greater than 18.
                            System.DateTime sh = today - new System.TimeSpan(0, 2, 0) ;

                            if (shows[i].dhlist[j].Hour > sh.Hour
                                || (shows[i].dhlist[j].Hour == sh.Hour &&
                                    (shows[i].dhlist[j].Minute > sh.Minute
                                    || shows[i].dhlist[j].Second > sh.Second)))
                            {
                                //OK, this hour is consistant with today

                                showtime st;
                                st.shownum = i;
                                st.dhnum = j;
                                nextshows.Add(st);
                            }
                        }
                    }
                }

                if (shows[i].dhlist[j].Year == nextday.Year)
                {
                    if (shows[i].dhlist[j].Month == nextday.Month)
                    {
                        if (shows[i].dhlist[j].Day == nextday.Day)
                        {
                            //OK, this show is consistant with tomorrow

                            showtime st;
                            st.shownum = i;
                            st.dhnum = j;
                            nextshows.Add(st);
                        }
                    }
                }
            }
        }

        // A full pass that makes no swap ends the sort; nextshows with zero or one entry exits on
        // the first pass.
        for (; ; )
        {
            bool swapped = false;
            int i, j;
            for (i = 0; i < nextshows.Count - 1; i++)
            {
                j = i + 1;

                int si = nextshows[i].shownum;
                int sis = nextshows[i].dhnum;


                int fi = nextshows[j].shownum;
                int fis = nextshows[j].dhnum;


                int sh = shows[si].dhlist[sis].Hour;
                int smi = shows[si].dhlist[sis].Minute;
                int ss = shows[si].dhlist[sis].Second;

                int sy = shows[si].dhlist[sis].Year;
                int sm = shows[si].dhlist[sis].Month;
                int sd = shows[si].dhlist[sis].Day;


                int fh = shows[fi].dhlist[fis].Hour;
                int fmi = shows[fi].dhlist[fis].Minute;
                int fs = shows[fi].dhlist[fis].Second;

                int fy = shows[fi].dhlist[fis].Year;
                int fm = shows[fi].dhlist[fis].Month;
                int fd = shows[fi].dhlist[fis].Day;

                // Lexicographic compare of year, month, day, hour, minute, second; equal times are
                // never swapped, so their order from the collection loop is kept.
                if ((sy > fy)
                        || (sy == fy && ((sm > fm)
                        || (sm == fm && (
                                (sd > fd)
                                || (sd == fd && (
                                    (sh > fh)
                                    || (sh == fh && (
                                            (smi > fmi)
                                            || (smi == fmi && ss > fs))))))))))
                {

                    //On échange
                    showtime aux = nextshows[i];

                    nextshows[i] = nextshows[j];
                    nextshows[j] = aux;
                    swapped = true;
                    break;
                }

            }
            if (!swapped) break;
        }
    }


    /// <summary>
    /// Shows the first occurrence of today in the studio selected by thiscaisseis, taken in time
    /// order from sort(). If none exists, the closed template replaces the normal one. It runs
    /// after each parse, each unchanged poll and each clock or studio key press.
    /// </summary>
    void fill()
    {
        System.DateTime today = CURTIME;
        int i;

        sort(today);

        for (i = 0; i < nextshows.Count; i++)
        {
            int j = nextshows[i].dhnum;
            int k = nextshows[i].shownum;

            // Tomorrow's entries from sort() are skipped here, so only today can fill the panel.
            if (today.Year == shows[k].dhlist[j].Year)
            {
                if (today.Month == shows[k].dhlist[j].Month)
                {
                    if (today.Day == shows[k].dhlist[j].Day)
                    {
                        if (shows[k].room == thiscaisseis)
                        {
                            showtitle.text = shows[k].name;
                            showtel.text = "Tel. réservations : " + shows[k].resa;
                            showhour.text = "" + shows[k].dhlist[j].Hour + ":" + (""+shows[k].dhlist[j].Minute).PadLeft(2, '0');
                            showshortdesc.text = shows[k].stext;
                            showlongdesc.text = shows[k].ltext;
                            // The picture is fetched only when the show changes; the old one is
                            // hidden, and webphase is forced to 105 so Update waits for this image
                            // instead of continuing its poll cycle.
                            if (imageid != shows[k].id)
                            {
                                webbindata = null;
                                showvisual.enabled = false;
                                imageid = -1;
                                expectedimageid = shows[k].id;
                                webresult = 0;
                                StartCoroutine(GetBinRequest(boardurl + "?r=9$select%20picture1%20from%20prshows%20where%20id=" + shows[k].id + "$1"));
                                webphase = 105;
                            }

                            System.TimeSpan dt = shows[k].dhlist[j] - today;

                            // The desk counts as open from one hour before the start; with the
                            // clock at 11:20 a 12:00 show gives 2400 s and shows open, while a
                            // 13:00 show gives 6000 s and shows an opening time of 12:00.
                            if (dt.TotalSeconds <= 3600)
                            {
                                statuscaisse.text = "CAISSE OUVERTE";
                                statuscaisse.color = new Color32(0, 128, 0, 255);
                            }
                            else
                            {
                                System.DateTime o = shows[k].dhlist[j] - new System.TimeSpan(1, 0, 0);

                                statuscaisse.text = "LA CAISSE OUVRIRA A : " + o.Hour + ":" + ("" + o.Minute).PadLeft(2, '0');
                                statuscaisse.color = new Color32(128, 128, 0, 255);
                            }

                            break;
                        }
                    }
                }
            }
        }

        // i only equals the count when the loop ended without break, meaning no matching show
        // today.
        if (i == nextshows.Count)
        {
            closetemplate.SetActive(true);
            normaltemplate.SetActive(false);
        }
        else
        {
            closetemplate.SetActive(false);
            normaltemplate.SetActive(true);
        }
    }

    /// <summary>
    /// Rebuilds shows from datas, whose records are separated by "%%" and whose fields are
    /// separated by '^'. The fields are, in order: id, name, room, first date and time, repeat
    /// count, ';'-separated excluded dates, long text, short text and booking phone. Records with
    /// fewer than nine fields are dropped, and unparsable numbers or dates keep their default
    /// values.
    /// </summary>
    void parse()
    {
        shows = new List<oneshow>();

        string[] todec = datas.Split("%%");

        foreach(string y in todec)
        {
            string[] ext = y.Split('^');

            if (ext.Length >= 9)
            {
                oneshow os = new oneshow();
                int.TryParse(ext[0], out os.id);
                os.name = ext[1];
                int.TryParse(ext[2], out os.room);
                // Dates are read with the current culture's parsing rules.
                System.DateTime.TryParse(ext[3], out os.firstdh);
                uint.TryParse(ext[4], out os.repeat);

                string[] exs = ext[5].Split(';');
                foreach(string z  in exs)
                {
                    System.DateTime exd;
                    if(System.DateTime.TryParse(z, out exd)) { os.excludeddates.Add(exd); }
                }
                os.ltext = ext[6];
                os.stext = ext[7];
                os.resa = ext[8];
                os.img = null;

                //Time to calculate
                System.DateTime curDate = os.firstdh;

                // One candidate per day for repeat days, starting at firstdh and keeping its time;
                // for example, a repeat of 3 with the second day excluded gives two occurrences,
                // on days one and three, and a repeat of 0 gives none.
                for(int i = 0; i<os.repeat; i++)
                {
                    int j;
                    for(j = 0; j<os.excludeddates.Count; j++)
                    {
                        if (os.excludeddates[j].Year == curDate.Year)
                        {
                            if (os.excludeddates[j].Month == curDate.Month)
                            {
                                if (os.excludeddates[j].Day == curDate.Day)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // j reaches the count only if no excluded date has the same calendar day.
                    if(j == os.excludeddates.Count)
                    {
                        os.dhlist.Add(curDate);
                    }

                    curDate += new System.TimeSpan(24, 0, 0);
                }

                shows.Add(os);
            }
        }

        fill();
    }

    /// <summary>
    /// Fetches text from the board. A successful reply must begin with "*OKI*", which is stripped
    /// before the rest is stored in webdata.
    /// </summary>
    IEnumerator GetRequest(string uri)
    {
        using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
        {
            yield return webRequest.SendWebRequest();

            if (webRequest.result == UnityWebRequest.Result.Success)
            {
                webdata = webRequest.downloadHandler.text;
                if (webdata.Length >= 5 && webdata.Substring(0, 5) == "*OKI*")
                {
                    webresult = 1;
                    webdata = webdata.Substring(5);
                }
                else
                {
                    Debug.LogWarning(webRequest.downloadHandler.text);
                    webresult = -2;
                }
            }
            else
            {
                Debug.LogWarning("Can't get " + uri);
                webresult = -1;
            }
        }
    }



    /// <summary>
    /// Id of the show whose picture is currently displayed, or -1 when none is loaded, so fill()
    /// knows when to fetch a new one.
    /// </summary>
    int imageid = -1;

    /// <summary>
    /// Fetches raw bytes into webbindata for the picture; Update decodes them in phase 106.
    /// </summary>
    IEnumerator GetBinRequest(string uri)
    {
        using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
        {
            yield return webRequest.SendWebRequest();

            if (webRequest.result == UnityWebRequest.Result.Success)
            {
                webbindata = webRequest.downloadHandler.data;
                if (webbindata != null && webbindata.Length >= 0)
                {
                    webresult = 1;
                }
                else
                {
                    webresult = -2;
                }
            }
            else
            {
                Debug.LogWarning("Can't get " + uri);
                webresult = -1;
            }
        }
    }

    /// <summary>
    /// Poll state. Phases 0–1 wait ten seconds, 2–3 fetch the stamp, 4–6 fetch, cache and parse the
    /// show list when the stamp changed, and 105–106 load a picture. Every path, failures included,
    /// returns to 0.
    /// </summary>
    private int webphase = 1;

    // Update is called once per frame
    void Update()
    {
        int now = System.Environment.TickCount;
        // The clock moves by the milliseconds that passed since the last frame, so it keeps real
        // speed whatever the frame rate.
        CURTIME += new System.TimeSpan(0, 0, 0, 0, now - frametick);
        frametick = now;

        // GetKey repeats every frame while the key is held, so the time shifts continuously and
        // fill() runs each frame.
        if(Input.GetKey(KeyCode.PageUp))
        {
            CURTIME = CURTIME + new System.TimeSpan(1, 0, 0);
            fill();
        }
        if (Input.GetKey(KeyCode.PageDown))
        {
            CURTIME = CURTIME - new System.TimeSpan(1, 0, 0);
            fill();
        }
        if (Input.GetKey(KeyCode.UpArrow))
        {
            CURTIME = CURTIME + new System.TimeSpan(0, 1, 0);
            fill();
        }
        if (Input.GetKey(KeyCode.DownArrow))
        {
            CURTIME = CURTIME - new System.TimeSpan(0, 1, 0);
            fill();
        }

        // GetKeyDown fires once per press; the studio index wraps from 0 to 2 and from 2 to 0.
        if (Input.GetKeyDown(KeyCode.LeftArrow)) //GAUCHE
        {
            thiscaisseis--;
            if (thiscaisseis == -1)
            {
                thiscaisseis = 2;
            }
            fill();
        }
        if (Input.GetKeyDown(KeyCode.RightArrow)) //DROITE
        {
            thiscaisseis++;

            if (thiscaisseis == 3)
            {
                thiscaisseis = 0;
            }

            fill();
        }

        switch (thiscaisseis)
        {
            case 0:
                caissecolor.color = new Color32(245, 115, 115, 255);
                nomcaisse.text = "CAISSE STUDIO B";
                break;
            case 1:
                caissecolor.color = new Color32(115, 169, 245, 255);
                nomcaisse.text = "CAISSE STUDIO Z";
                break;
            case 2:
                caissecolor.color = new Color32(115, 245, 115, 162);
                nomcaisse.text = "CAISSE STUDIO O";
                break;
        }
        nomcaisse2.text = nomcaisse.text;
        

        switch (webphase)
        {
            case 0:
                lasttime = System.Environment.TickCount;
                webphase = 1;
                break;
            case 1:
                if ((System.Environment.TickCount - lasttime) > 10000)
                {
                    webphase = 2;
                }
                break;
            case 2:
                webresult = 0;
                StartCoroutine(GetRequest(boardurl + "?r=9$select%20value%20from%20prstamp$1"));
                webphase = 3;
                break;
            case 3:
                if (webresult == 1)
                {
                    webphase = 4;
                }
                // Any failure returns to phase 0, so the next try comes ten seconds later.
                if (webresult < 0)
                {
                    webphase = 0;
                }
                break;
            case 4:
                int.TryParse(webdata, out rstamp);

                // With an unchanged stamp nothing is downloaded, but fill() still runs so the
                // display follows the clock about every ten seconds.
                if (stamp == rstamp)
                {
                    webphase = 0;
                    fill();
                }
                else
                {
                    webresult = 0;
                    StartCoroutine(GetRequest(boardurl + "?r=9$select%20id,name,room,firstdateandhour,repeatnumber,excludedates,ltext,stext,resa%20from%20prshows$1"));
                    webphase = 5;
                }
                break;
            case 5:
                if (webresult == 1)
                {
                    webphase = 6;
                }
                if (webresult < 0)
                {
                    webphase = 0;
                }
                break;
            case 6:
                // The new data is adopted only after it has been saved; if saving throws, the old
                // stamp is kept, so the next poll sees the mismatch again and downloads again.
                try
                {
                    PlayerPrefs.SetString("datas", webdata);
                    PlayerPrefs.SetInt("stamp", rstamp);
                    PlayerPrefs.Save();
                }
                catch (System.Exception)
                {
                    webphase = 0;
                    break;
                }

                stamp = rstamp;
                datas = webdata;
                // webdata is cleared once its content has moved into datas; parse() then rebuilds
                // the schedule and refreshes the display.
                webdata = "";

                webphase = 0;
                parse();
                break;
            case 105:
                if (webresult == 1)
                {
                    webphase = 106;
                }
                if (webresult < 0)
                {
                    webphase = 0;
                }
                break;
            case 106:
                {
                    // LoadImage resizes the texture to the decoded image, so the 2x2 size is only
                    // a starting value.
                    Texture2D tex = new Texture2D(2, 2);
                    if (tex.LoadImage(webbindata))
                    {
                        imageid = expectedimageid;
                        showvisual.texture = tex;
                        showvisual.enabled = true;
                    }
                    else
                    {
                        // On a failed decode, imageid stays at -1, so the next fill() for this
                        // show requests the picture again.
                        showvisual.texture = null;
                    }
                    webbindata = null;
                    webphase = 0;
                }
                break;
        }




        
        hour.text = "" + CURTIME.Hour + ":" + ("" + CURTIME.Minute).PadLeft(2, '0') + ":" + ("" + CURTIME.Second).PadLeft(2, '0');
        hour2.text = hour.text;
        // Long date pattern "D" formatted with French culture rules.
        date.text = CURTIME.ToString("D", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
        date2.text = date.text;
    }


    private void FixedUpdate()
    {



    }
}
