// Stand-in for the pod, the serial audio device that this machine lacks, written from what SerialPodStream
// sends and expects. socat makes a pseudo-terminal pair: the program opens the end linked at PATH, the
// stand-in answers on the other. A command ends with '\r'; a reply is its lines, each ended with '\r', then
// the prompt '>'. Each line typed on the stand-in's console goes to the program unprompted.
// Usage: dotnet run --project stubs/Pod -- PATH [--idle]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public class StandInPod : IDisposable
{
    // Each key with its value at power-on and its description, as HELP lists them.
    const string Keys = "FV=12 Firmware version|RM=1 Right mute|LM=1 Left mute|RP=0 Right pulsing|LP=0 Left pulsing|"
        + "RS=0 Right source|LS=0 Left source|RA=350 Right attenuation|LA=350 Left attenuation|RT=0 Right filter type|"
        + "LT=0 Left filter type|RG=20 Right preamp gain|LG=20 Left preamp gain|RF=1000 Right filter frequency|"
        + "LF=1000 Left filter frequency|SF=1000 Sine frequency|MS=0 Mic select|MI=0 Memory store index|"
        + "MV=0 Memory store value|MA=0 Memory auto index|SS=0 Set sync|PP=50 Pulse present time|PM=50 Pulse mute time|"
        + "LL=100 Lower attenuation limit|UL=1599 Upper attenuation limit|SC=0 Sine frequency calibration|"
        + "RC=0 Right frequency calibration|LC=0 Left frequency calibration|RV=0 Right VU meter|LV=0 Left VU meter|"
        + "DC=0 Dial count|KR=0 Keys read|DR=0 Dial reset";

    public readonly Dictionary<string, int> Values = new Dictionary<string, int>();
    readonly Dictionary<string, string> descriptions = new Dictionary<string, string>();
    readonly string path;
    readonly Process socat;
    readonly SerialPort port;
    bool idle, closed;
    public int ReplyDelay; // ms before each reply, as a pod that is slow to answer

    public StandInPod(string path, bool idle)
    {
        this.path = path;
        this.idle = idle;
        foreach (string entry in Keys.Split('|'))
        {
            string[] parts = entry.Split(new[] { '=', ' ' }, 3);
            Values[parts[0]] = int.Parse(parts[1]);
            descriptions[parts[0]] = parts[2];
        }
        File.Delete(path);
        File.Delete(path + ".pod");
        socat = Process.Start("socat", new[] { $"pty,raw,echo=0,link={path}", $"pty,raw,echo=0,link={path}.pod" });
        var sw = Stopwatch.StartNew();
        while (!File.Exists(path) || !File.Exists(path + ".pod"))
        {
            if (socat.HasExited || sw.ElapsedMilliseconds > 5000)
            {
                socat.Kill();
                throw new IOException("socat made no pseudo-terminal pair at " + path);
            }
            Thread.Sleep(20);
        }
        port = new SerialPort(path + ".pod", 19200) { NewLine = "\r", Encoding = Encoding.UTF8 };
        port.Open();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                string[] reply = Answer(port.ReadLine().TrimStart('\n'));
                Thread.Sleep(ReplyDelay);
                Send(reply);
            }
        }
        catch (Exception) when (closed)
        {
        }
    }

    string[] Answer(string command)
    {
        switch (command)
        {
            case "INIT":
                return new[] { idle ? "IDLE" : "INITOK" };
            case "WAKE":
                idle = false;
                return new[] { "READY" };
            case "HELP":
                return Values.Select(v => $"{v.Key}={v.Value} {descriptions[v.Key]}").ToArray();
            case "INFO":
                return new[] { "Stand-in pod", "Firmware version " + Values["FV"], "Port " + path };
        }
        string[] parts = command.Split('=');
        if (parts.Length == 2 && Values.ContainsKey(parts[0]) && int.TryParse(parts[1], out int value))
        {
            Values[parts[0]] = value;
            return new[] { command };
        }
        return new[] { "?" };
    }

    // Sends the lines, each ended with '\r', then the prompt.
    public void Send(params string[] lines)
    {
        lock (port)
            port.Write(string.Concat(lines.Select(line => line + "\r")) + ">");
    }

    public void Dispose()
    {
        closed = true;
        port.Close();
        socat.Kill();
        File.Delete(path);
        File.Delete(path + ".pod");
    }

    static PosixSignalRegistration[] stopSignals;

    static void Main(string[] args)
    {
        var pod = new StandInPod(args[0], args.Contains("--idle"));
        stopSignals = new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGHUP }
            .Select(signal => PosixSignalRegistration.Create(signal, context => pod.Dispose())).ToArray();
        Console.WriteLine($"Stand-in pod at {args[0]}; each line typed here goes to the program.");
        string line;
        while ((line = Console.ReadLine()) != null)
            pod.Send(line);
        Thread.Sleep(Timeout.Infinite);
    }
}
