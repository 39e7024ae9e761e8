/*
 * Tests PodManager against a StandInPod over a socat pseudo-terminal pair, and tests
 * PodStateVisualizer both directly and by running the example program as a child process.
 * PodManager's state is static and each test redirects Console, so the tests run one at a time.
 * Each PodManagerTests instance reads Debug output from a StringWriter. In Dispose it releases
 * PodManager and the pod so the next test can connect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Stimuli.Pod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// PodManager's jobs, each against a stand-in pod (stubs/Pod) on a socat pseudo-terminal pair.
public class PodManagerTests : IDisposable
{
    static int podCount;
    /// <summary>
    /// xUnit builds one instance per test, so each gets its own link path, such as
    /// /tmp/pod-test-4242-2.
    /// </summary>
    readonly string port = $"/tmp/pod-test-{Environment.ProcessId}-{++podCount}";
    readonly StringWriter console = new StringWriter();
    StandInPod pod;

    public PodManagerTests()
    {
        Console.SetOut(console);
    }

    public void Dispose()
    {
        PodManager.PodInUse = false;
        PodManager.Release();
        pod?.Dispose();
    }

    // What Debug.Log wrote; Console.Out locks itself on each write.
    string Logged
    {
        get { lock (Console.Out) return console.ToString(); }
    }

    async Task<bool> Connect(bool idle = false)
    {
        pod = new StandInPod(port, idle);
        return await PodManager.Initialize(port);
    }

    int[] PodValues(params string[] keys)
    {
        return keys.Select(key => pod.Values[key]).ToArray();
    }

    [Fact]
    public async Task InitializeConnectsAndSetsUpThePod()
    {
        Assert.True(await Connect());
        Assert.True(PodManager.Initialized);
        // Both sources read 1, which PodAudioSource calls AudioInput; the lower limit, both
        // attenuations and both mutes read 0.
        Assert.Equal(new[] { 1, 1, 0, 0, 0, 0, 0 }, PodValues("LS", "RS", "LL", "LA", "RA", "LM", "RM"));
    }

    [Fact]
    public async Task InitializeWakesASleepingPod()
    {
        // An idle pod answers INIT with IDLE, yet Initialize must still connect after logging its
        // wake attempt.
        Assert.True(await Connect(idle: true));
        Assert.Contains("Initialize sending Wake Message", Logged);
    }

    [Fact]
    public async Task InitializeFailsWhereNoPodAnswers()
    {
        // The other end is an anonymous pty that nobody reads, so no reply comes.
        using (Process silent = Process.Start("socat", new[] { $"pty,raw,echo=0,link={port}", "pty,raw,echo=0" }))
        {
            while (!File.Exists(port))
                Thread.Sleep(20);
            Assert.False(await PodManager.Initialize(port));
            silent.Kill();
        }
        File.Delete(port);
        Assert.False(PodManager.Initialized);
        Assert.False(await PodManager.Initialize("/tmp/no-such-pod"));
        Assert.False(PodManager.Initialized);
    }

    [Fact]
    public async Task SetAttenuationSendsTenthsClampedAndKeepsTheMuteState()
    {
        await Connect();
        // 35.46 is 354.6 tenths and arrives as 355; 200 becomes 2000 and is clamped to 1599; -3
        // clamps to 0. The LeftMute set in between stays 1.
        await PodManager.SetAttenuation(35.46);
        Assert.Equal(new[] { 355, 355, 0, 0 }, PodValues("LA", "RA", "LM", "RM"));
        await PodManager.UpdatePodValue(PodKey.LeftMute, 1);
        await PodManager.SetAttenuation(200);
        Assert.Equal(new[] { 1599, 1599, 1, 0 }, PodValues("LA", "RA", "LM", "RM"));
        await PodManager.SetAttenuation(-3);
        Assert.Equal(new[] { 0, 0, 1, 0 }, PodValues("LA", "RA", "LM", "RM"));
    }

    [Fact]
    public async Task GainAndFiltersReachThePod()
    {
        await Connect();
        await PodManager.SetGain(6);
        Assert.Equal(new[] { 12, 12 }, PodValues("LG", "RG"));
        // Filter frequencies drop the fraction, so 1500.7 arrives as 1500; filter types read tone
        // 2, narrowband 1, broadband 0.
        await PodManager.PrepareToneFilter(1500.7);
        Assert.Equal(new[] { 2, 2, 1500, 1500 }, PodValues("LT", "RT", "LF", "RF"));
        await PodManager.PrepareNarrowbandFilter(2000);
        Assert.Equal(new[] { 1, 1, 2000, 2000 }, PodValues("LT", "RT", "LF", "RF"));
        await PodManager.PrepareBroadbandFilter();
        Assert.Equal(new[] { 0, 0 }, PodValues("LT", "RT"));
    }

    [Fact]
    public async Task UpdatePodValueSetsOneValueAndKeysTranslateBothWays()
    {
        await Connect();
        await PodManager.UpdatePodValue(PodKey.SineFreq, 500);
        Assert.Equal(500, pod.Values["SF"]);
        Assert.Equal("SF", PodManager.TranslateKey(PodKey.SineFreq));
        // Every key below MAX survives a round trip through its two-letter code, and an unknown
        // code maps to MAX.
        for (PodKey key = PodKey.FirmwareVersion; key < PodKey.MAX; ++key)
            Assert.Equal(key, PodManager.TranslateKey(PodManager.TranslateKey(key)));
        Assert.Equal(PodKey.MAX, PodManager.TranslateKey("XX"));
    }

    [Fact]
    public async Task DumpInfoLogsTheInfoAndUnpromptedLinesReachMessageReceived()
    {
        await Connect();
        pod.ReplyDelay = 2500;
        await PodManager.UpdatePodValue(PodKey.SineFreq, 600); // times out; its reply comes during DumpInfo
        // Only the SF reply is delayed; DumpInfo's logged text must still be the INFO reply's
        // three lines.
        pod.ReplyDelay = 0;
        await PodManager.DumpInfo();
        Assert.Contains($"Info: \nStand-in pod\nFirmware version 12\nPort {port}", Logged);
        // An unprompted line is read in the background, so the log is polled for up to 5 seconds.
        pod.Send("KR=5");
        var sw = Stopwatch.StartNew();
        while (!Logged.Contains("Pod Message: KR=5") && sw.ElapsedMilliseconds < 5000)
            Thread.Sleep(20);
        Assert.Contains("Pod Message: KR=5", Logged);
    }

    [Fact]
    public async Task PodInUseNeedsAConnectionAndReleaseLetsThePortConnectAgain()
    {
        // Without a connection PodInUse refuses true; after Release the same path connects again.
        PodManager.PodInUse = true;
        Assert.False(PodManager.PodInUse);
        await Connect();
        PodManager.PodInUse = true;
        Assert.True(PodManager.PodInUse);
        PodManager.Release();
        Assert.False(PodManager.Initialized);
        Assert.True(await PodManager.Initialize(port));
    }

    [Fact]
    public async Task PodLoggingWritesTheLinesSentAndReceivedInsidePodLogs()
    {
        // PlayerPrefs reads this file from the working folder; deleting it in finally keeps
        // logging off for later tests.
        File.WriteAllText("PlayerPrefs.txt", "PodLogging=1\n");
        try
        {
            Assert.True(await Connect());
        }
        finally
        {
            File.Delete("PlayerPrefs.txt");
        }
        // /tmp/pod-test-4242-9 gives PodLogs/_tmp_pod-test-4242-9.log, since LocalLogger turns
        // each '/' into '_'.
        string log = File.ReadAllText(Path.Combine("PodLogs", port.Replace('/', '_') + ".log"));
        Assert.Contains("Sending: INIT", log);
        Assert.Contains("Received: INITOK", log);
    }

    [Fact]
    public void LocalLoggerTakesPushesAtOnce()
    {
        var logger = new LocalLogger("PodLogs", "/dev/at-once");
        // The logger appends, so lines from earlier runs are deleted once the constructor has made
        // the folder.
        File.Delete("PodLogs/_dev_at-once.log");
        Parallel.For(0, 1000, i => logger.PushLines(new[] { "line " + i, "next" }));
        Assert.Equal(2000, File.ReadAllLines("PodLogs/_dev_at-once.log").Length);
    }
}

// PodStateVisualizer in the scene that the start (example/) loads.
public class PodStateVisualizerTests
{
    static Process Start(params string[] command)
    {
        var start = new ProcessStartInfo(command[0], command.Skip(1))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        return Process.Start(start);
    }

    [Fact]
    public void OnDestroyClosesTheTerminalsPorts()
    {
        using var pod = new StandInPod("/tmp/pod-test-destroy", false);
        var visualizer = new PodStateVisualizer();
        var portA = new SerialPort("/tmp/pod-test-destroy", 19200);
        portA.Open();
        // portA is set by reflection to an open port on the link; OnDestroy must close it.
        typeof(PodStateVisualizer).GetField("portA", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(visualizer, portA);
        typeof(PodStateVisualizer).GetMethod("OnDestroy", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(visualizer, null);
        Assert.False(portA.IsOpen);
    }

    [Fact]
    public void WithFewerThanFourPortsBothTerminalsAreDisabled()
    {
        using Process scene = Start("dotnet", "Example.dll");
        // Closing stdin at once lets the scene run Start, print both titles and exit, so ReadToEnd
        // returns.
        scene.StandardInput.Close();
        string output = scene.StandardOutput.ReadToEnd();
        Assert.Contains("Title A: Disabled, input A interactable: False", output);
        Assert.Contains("Title B: Disabled, input B interactable: False", output);
    }

    [Fact]
    public async Task UnderFivePodsALineTypedIntoTerminalAReachesThePodOnPortThree()
    {
        using Process scene = Start("bash", "../../../../stubs/five-pods.sh", "dotnet", "Example.dll");
        string titleA = scene.StandardOutput.ReadLine();
        Assert.StartsWith("Title A: /dev/ttyUSB", titleA);
        // A title like "Title A: /dev/ttyUSB2, input A interactable: True" splits on spaces and
        // commas with /dev/ttyUSB2 at index 2.
        string portA = titleA.Split(' ', ',')[2];
        // Without a "B " prefix the line goes into input A; StandInPod's INFO reply ends with
        // "Port " and its path, so a line ending that way came from A's pod.
        scene.StandardInput.WriteLine("INFO");
        Task<bool> replied = Task.Run(() =>
        {
            string line;
            while ((line = scene.StandardOutput.ReadLine()) != null)
            {
                if (line.EndsWith("Port " + portA))
                    return true;
            }
            return false;
        });
        // The wait is capped at 30 seconds, so a silent pod fails the test instead of hanging it.
        Assert.True(await replied.WaitAsync(TimeSpan.FromSeconds(30)));
        scene.StandardInput.Close();
        scene.WaitForExit();
    }
}
