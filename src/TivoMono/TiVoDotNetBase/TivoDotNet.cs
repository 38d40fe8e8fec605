/*
 * Runs an HTTP media server for one folder that announces itself by UDP broadcast every minute and
 * answers TiVo-style container queries and video downloads. Options are read and written only
 * through the three delegates, which must be set before Start. Start fills in a missing Port and
 * Identity, opens the listener, then starts a serving thread and the beacon timer. Serve hands
 * each request to the thread pool for Answer, and Stop ends both the timer and the serving loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TiVoDotNetBase;

public class TivoDotNet
{
    public delegate void SetOptionString(string option, string value);
    public delegate void SetOptionInt(string option, int value);
    public delegate Object GetOption(string option);
    public SetOptionString setOptionString;
    public SetOptionInt setOptionInt;
    public GetOption getOption;
    /// <summary>
    /// SizeFudge scales the size reported for files that will be transcoded; DisableNoTranscode
    /// makes every file count as transcoded.
    /// </summary>
    public bool verbose, noterm, DisableNoTranscode, DisableDetails, DisableMultiNICStuff;
    public double SizeFudge;
    /// <summary>
    /// Set when Serve's loop exits, so a host can wait on it after Stop.
    /// </summary>
    public ManualResetEvent stopped = new ManualResetEvent(false);
    HttpListener listener = new HttpListener();
    Timer beaconTimer;
    string mediaFolder;

    public void VerboseLog(string message)
    {
        if (verbose)
            Console.WriteLine(message);
    }

    public void Start()
    {
        // Defaults are written back through the delegates so that the listener prefix and the
        // beacon read the same values.
        if (getOption("Port") == null)
            setOptionInt("Port", 8080);
        if (getOption("Identity") == null)
            setOptionString("Identity", Guid.NewGuid().ToString());
        mediaFolder = (string)getOption("MediaFolder") ?? ".";
        listener.Prefixes.Add("http://*:" + getOption("Port") + "/");
        listener.Start();
        new Thread(Serve).Start();
        // Due time 0 sends the first beacon at once, then again every 60000 ms.
        beaconTimer = new Timer(SendBeacon, null, 0, 60000);
    }

    public void Stop()
    {
        beaconTimer.Dispose();
        listener.Close();
    }

    void SendBeacon(Object state)
    {
        byte[] beacon = Encoding.ASCII.GetBytes("tivoconnect=1\nmethod=broadcast\nplatform=pc\nmachine=" + Environment.MachineName + "\nidentity=" + getOption("Identity") + "\nservices=TiVoMediaServer:" + getOption("Port") + "/http\n");
        // With DisableMultiNICStuff one socket bound to IPAddress.Any sends; otherwise one beacon
        // goes from each IPv4 unicast address of every interface.
        foreach (IPAddress address in DisableMultiNICStuff ? [IPAddress.Any] : NetworkInterface.GetAllNetworkInterfaces().SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses).Select(information => information.Address).Where(address => address.AddressFamily == AddressFamily.InterNetwork))
        {
            try
            {
                using (UdpClient client = new UdpClient(new IPEndPoint(address, 0)) { EnableBroadcast = true })
                    client.Send(beacon, beacon.Length, (string)getOption("BeaconAddress") ?? "255.255.255.255", 2190);
                VerboseLog("[TivoDotNet::SendBeacon] sent from " + address);
            }
            catch (Exception e)
            {
                VerboseLog("[TivoDotNet::SendBeacon] failed from " + address + ": " + e.Message);
            }
        }
    }

    void Serve()
    {
        try
        {
            // GetContext blocks and throws once Stop closes the listener, which is how this loop
            // ends.
            while (true)
                ThreadPool.QueueUserWorkItem(Answer, listener.GetContext(), false);
        }
        catch (Exception e)
        {
            VerboseLog("[TivoDotNet::Serve] stopped: " + e.Message);
        }
        stopped.Set();
    }

    bool Transcoded(string file)
    {
        // Only .mpg and .mpeg files are served as they are: "a.avi" gives true, "a.mpg" gives
        // false.
        return DisableNoTranscode || Path.GetExtension(file) is not (".mpg" or ".mpeg");
    }

    void Answer(HttpListenerContext context)
    {
        VerboseLog("[TivoDotNet::Answer] " + context.Request.RawUrl);
        string command = context.Request.QueryString["Command"], container = context.Request.QueryString["Container"], reply = null;
        // GetFileName drops any directory part, so "/x/clip.mpg" resolves to mediaFolder/clip.mpg;
        // a File query value wins over the URL path.
        string file = Path.Combine(mediaFolder, Path.GetFileName(context.Request.QueryString["File"] ?? context.Request.Url.LocalPath));
        try
        {
            // With no command, a file is streamed either from ffmpeg's stdout or raw. The root
            // container lists mediaFolder as its only child. Listing mediaFolder gives each file
            // with its size, where a transcoded 1000-byte file with SizeFudge 1.5 reports 1500.
            if (command == null && File.Exists(file))
                using (Stream video = Transcoded(file) ? Process.Start(new ProcessStartInfo("ffmpeg", ["-nostdin", "-v", "quiet", "-i", file, "-target", "ntsc-dvd", "-"]) { RedirectStandardOutput = true }).StandardOutput.BaseStream : File.OpenRead(file))
                    video.CopyTo(context.Response.OutputStream);
            else if (command == "QueryContainer" && container == "/")
                reply = "<Item><Details><Title>" + WebUtility.HtmlEncode(mediaFolder) + "</Title><ContentType>x-container/tivo-videos</ContentType></Details><Links><Content><Url>/TiVoConnect?Command=QueryContainer&amp;Container=" + Uri.EscapeDataString(mediaFolder) + "</Url></Content></Links></Item>";
            else if (command == "QueryContainer" && container == mediaFolder)
                reply = string.Concat(new DirectoryInfo(mediaFolder).GetFiles().Select(video => "<Item><Details><Title>" + WebUtility.HtmlEncode(video.Name) + "</Title><ContentType>video/x-tivo-mpeg</ContentType><SourceSize>" + (Transcoded(video.Name) ? (long)(video.Length * SizeFudge) : video.Length) + "</SourceSize></Details><Links><Content><Url>/" + Uri.EscapeDataString(video.Name) + "</Url></Content>" + (DisableDetails ? "" : "<TiVoVideoDetails><Url>/TiVoConnect?Command=TVBusQuery&amp;File=" + Uri.EscapeDataString(video.Name) + "</Url></TiVoVideoDetails>") + "</Links></Item>"));
            else if (command == "TVBusQuery" && !DisableDetails && File.Exists(file))
                reply = "<TvBusMarshalledStruct:TvBusEnvelope xmlns:TvBusMarshalledStruct=\"http://tivo.com/developer/xml/idl/TvBusMarshalledStruct\"><showing><program><title>" + WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(file)) + "</title></program></showing></TvBusMarshalledStruct:TvBusEnvelope>";
            else
                context.Response.StatusCode = 404;
            // A TVBusQuery reply is sent bare; container listings are wrapped in TiVoContainer.
            if (reply != null)
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(command == "TVBusQuery" ? reply : "<TiVoContainer>" + reply + "</TiVoContainer>"));
            context.Response.Close();
        }
        catch (Exception e)
        {
            VerboseLog("[TivoDotNet::Answer] failed: " + e.Message);
            // Abort drops the connection instead of finishing a response that may be half written.
            context.Response.Abort();
        }
    }
}
