using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Stimuli.Pod
{
    /// <summary>
    /// Owns the open SerialPort and its writer from construction until Dispose; Initialize stops
    /// the loops when it fails, but the port stays open until CleanUp runs through Dispose.
    /// </summary>
    public class SerialPodStream : IDisposable
    {
        /// <summary>
        /// Command texts written to the device; WriteLineAsync appends the carriage return, and
        /// each text is also the prompt that its reply is matched against.
        /// </summary>
        private static class Messages
        {
            public const string Initialize = "INIT";
            public const string Wake = "WAKE";
            public const string Mode = "MODE";
            public const string Sync = "SS=0";
            public const string Help = "HELP"; // Expects a longer response than 1 message
            public const string Info = "INFO";
        }
        /// <summary>
        /// Texts compared against the single-line reply returned by SendMessageGetSimpleResponse
        /// during the handshake and the pinger.
        /// </summary>
        private static class Responses
        {
            public const string InitializeSuccess = "INITOK";
            public const string InitializeIdle = "IDLE";
            public const string WakeSuccess = "READY";
            public const string SyncResponse = "SS=0";
            public const string UnknownCommand = "?";
        }
        
        /// <summary>
        /// The properties below are a local copy of the device's settings, changed only through
        /// UpdateValue, either while HELP lines are parsed in LoadState or after UpdateState sends
        /// a new value; the initializers only hold until LoadState overwrites them.
        /// </summary>
        public int FirmwareVersion { get; private set; }
        
        public bool RightMute { get; private set; } = true;
        public bool LeftMute { get; private set; } = true;
        public bool RightPulsing { get; private set; }
        public bool LeftPulsing { get; private set; }
        public PodAudioSource RightSource { get; private set; } = PodAudioSource.Oscillator;
        public PodAudioSource LeftSource { get; private set; } = PodAudioSource.Oscillator;
        public int RightAttenuation { get; private set; } = 350;
        public int LeftAttenuation { get; private set; } = 350;
        public int RightFilterType { get; private set; }
        public int LeftFilterType { get; private set; }
        public int RightPreampGain { get; private set; } = 20;
        public int LeftPreampGain { get; private set; } = 20;
        public int RightFilterFreq { get; private set; } = 1000;
        public int LeftFilterFreq { get; private set; } = 1000;
        public int SineFreq { get; private set; } = 1000;
        public bool MicSelectEna { get; private set; }
        public int MemoryStoreIndex { get; private set; }
        public int MemoryStoreValue { get; private set; } = 0;
        public bool MemoryAutoIndex { get; private set; }
        public int SetSync { get; private set; }
        public int PulsePresentTime { get; private set; } = 50;
        public int PulseMuteTime { get; private set; } = 50;
        public int LowerAttenuationLimit { get; private set; }
        public int UpperAttenuationLimit { get; private set; } = 1599;
        public int SineFreqCal { get; private set; }
        public int RightFreqCal { get; private set; }
        public int LeftFreqCal { get; private set; }
        public int RightVUMeter { get; private set; }
        public int LeftVUMeter { get; private set; }
        public int DialCount { get; private set; }
        public int KeysRead { get; private set; }
        public int DialReset { get; private set; }


        /// <summary>
        /// Poll interval in milliseconds, shared by the reader, the consumer, the Send loops, the
        /// wake loop in Initialize and WaitForCleanup.
        /// </summary>
        private const int READ_DELAY = 50;
        private const int MESSAGE_DELAY = 50;
        /// <summary>
        /// Milliseconds between sync pings sent by StartPinger.
        /// </summary>
        private const int PING_DELAY = 30000;
        /// <summary>
        /// Default reply timeout for the Send methods, also used for pings and UpdateState.
        /// </summary>
        private const int READ_TIMEOUT_MS = 2000;

        private SerialPort podPort;
        private StreamWriter podWriter;
        private LocalLogger _logger;

        /// <summary>
        /// Replies that arrived while no command was waiting for one; StartLineConsumer drains it
        /// after the handshake, and before that only the wake loop in Initialize reads it.
        /// </summary>
        private readonly ConcurrentQueue<SerialMessage> messageQueue = new ConcurrentQueue<SerialMessage>();
        /// <summary>
        /// Replies already paired with the command that prompted them, waiting to be taken by a
        /// Send method.
        /// </summary>
        private readonly ConcurrentQueue<SerialMessage> responseQueue = new ConcurrentQueue<SerialMessage>();
        /// <summary>
        /// Commands in the order they were written; the reader removes the oldest one each time a
        /// reply ends with '&gt;', so this order must match the order of writes, which replyLock
        /// keeps.
        /// </summary>
        private readonly ConcurrentQueue<string> messagesAwaitingReplies = new ConcurrentQueue<string>();
        /// <summary>
        /// Cancelled by WaitForCleanup to end the pinger's 30 second wait early.
        /// </summary>
        private readonly CancellationTokenSource pingerCancellationTokenSource = new CancellationTokenSource();
        private readonly SemaphoreSlim replyLock = new SemaphoreSlim(1, 1); // one message awaits its reply at a time
        /// <summary>
        /// Port name, also used to name the file log.
        /// </summary>
        private readonly string serialPort;
        /// <summary>
        /// Called by StartLineConsumer for each reply that had no outstanding command.
        /// </summary>
        private readonly Action<SerialMessage> messageReceived;
        private bool disposedValue;
        /// <summary>
        /// Loop condition for the reader, the consumer and the pinger; setting it false makes each
        /// of them leave on its next check.
        /// </summary>
        private bool reading;
        /// <summary>
        /// Set true by StartReader and StartLineConsumer while their loops run; WaitForCleanup
        /// polls them to know both loops have left.
        /// </summary>
        private bool readerRunning;
        private bool consumerRunning;
        /// <summary>
        /// When true, every sent and received line and every logged event is also written to the
        /// file log.
        /// </summary>
        private bool exhaustiveLogging = false;

        /// <summary>
        /// Creates the file logger on first use, naming it after the port with spaces turned into
        /// underscores, so "COM 3" gives "COM_3"; every caller checks exhaustiveLogging first, so
        /// without it no file logger is created.
        /// </summary>
        private LocalLogger Logger
        {
            get
            {
                return _logger ??= new LocalLogger("PodLogs", serialPort.Replace(' ', '_'));
            }
        }

        /// <summary>
        /// Raw bytes not yet parsed into lines; readBufferIndex counts the valid bytes from the
        /// front, and after each parse pass any unfinished line is moved back to index 0.
        /// </summary>
        private const int READ_BUFFER_SIZE = 8192;
        private readonly byte[] readBuffer = new byte[READ_BUFFER_SIZE];
        private int readBufferIndex;

        /// <summary>
        /// Opens the port straight away at 19200 bps, but nothing is read until Initialize starts
        /// the reader; if opening or creating the writer fails, the port is closed and disposed and
        /// the error is rethrown wrapped in a "Failed to connect" exception.
        /// </summary>
        public SerialPodStream(string serialPort, Action<SerialMessage> messageReceived, bool exhaustiveLogging)
        {
            this.serialPort = serialPort;
            this.messageReceived = messageReceived;
            this.exhaustiveLogging = exhaustiveLogging;
            try
            {
                const int baudRate = 19200;
                const int writeTimeout = 3000;
                LogDebug($"Instantiating SerialPort with port \"{serialPort}\", baudRate {baudRate} bps, and writeTimeout {writeTimeout} ms.");
                podPort = new SerialPort(serialPort, baudRate) { WriteTimeout = writeTimeout };
                LogDebug("Opening serial port.");
                podPort.Open();
                LogDebug("Instantiating writer.");
                // AutoFlush makes every WriteAsync push its bytes to the port at once;
                // WriteLineAsync appends the carriage return itself rather than relying on
                // NewLine.
                podWriter = new StreamWriter(podPort.BaseStream, Encoding.UTF8)
                {
                    NewLine = "\r",
                    AutoFlush = true
                };
            }
            catch (Exception ex)
            {
                LogException(ex, "Constructing SerialPodStream.");
                // podPort is still null when the SerialPort constructor itself threw, and then
                // there is nothing to close.
                if (podPort != null)
                {
                    CleanUp();
                }
                throw new Exception("Failed to connect", ex);
            }
        }

        /// <summary>
        /// Stops the reader, consumer and pinger without closing the port: it clears reading,
        /// cancels the pinger's wait, then checks every 50 ms until both loop flags are false,
        /// throwing once more than 5000 ms have passed; the loops only see the cleared flag on
        /// their next pass, so this wait covers their last delay.
        /// </summary>
        private async Task WaitForCleanup()
        {
            reading = false;
            pingerCancellationTokenSource.Cancel();
            var sw = new Stopwatch();
            sw.Start();
            while (readerRunning || consumerRunning)
            {
                if (sw.ElapsedMilliseconds > 5000)
                {
                    throw new Exception("Unable to cleanup SerialPodStream");
                }
                await Task.Delay(READ_DELAY);
            }
        }

        /// <summary>
        /// Returns true only when the handshake ends with INITOK and every start-up setting was
        /// sent; every failure path, including any exception, stops the loops and returns false,
        /// leaving the port open for Dispose to close.
        /// </summary>
        public async Task<bool> Initialize()
        {
            try
            {
                // StartReader runs synchronously up to its first await and then returns here, so
                // replies to the commands below are already being parsed; without it every send
                // would time out.
                StartReader();

                string response = await SendMessageGetSimpleResponse(Messages.Initialize, 4000);
                if (string.IsNullOrEmpty(response))
                {
                    LogWarning($"Initialize received no response to \"{Messages.Initialize}\".");
                    await WaitForCleanup();
                    return false;
                }

                // A "?" reply triggers exactly one more INIT, whose reply then goes through the
                // same idle and success checks below.
                if (response == Responses.UnknownCommand)
                {
                    response = await SendMessageGetSimpleResponse(Messages.Initialize, 4000);
                }

                // An idle device must be woken with WAKE and then sent INIT again before it
                // answers INITOK.
                if (response == Responses.InitializeIdle)
                {
                    Log("Initialize sending Wake Message");
                    response = await SendMessageGetSimpleResponse(Messages.Wake, 4000);
                    if (response != Responses.WakeSuccess)
                    {
                        var sw = new Stopwatch();
                        sw.Start();
                        // When the reply to WAKE is not READY, a READY that arrives later as a
                        // reply with no outstanding command is looked for on messageQueue until
                        // 4000 ms have passed since the wake reply; every other message taken here
                        // is discarded.
                        while (response != Responses.WakeSuccess && sw.ElapsedMilliseconds < 4000)
                        {
                            if (messageQueue.TryDequeue(out SerialMessage m))
                            {
                                response = m.GetMessage();
                            }
                            else
                            {
                                await Task.Delay(READ_DELAY);
                            }
                        }
                    }
                    if (response != Responses.WakeSuccess)
                    {
                        Log($"Initialize received \"{response}\" response to \"{Messages.Wake}\" request during initialization.");
                        await WaitForCleanup();
                        return false;
                    }

                    // The reply to this second INIT must be INITOK for the check below to pass.
                    response = await SendMessageGetSimpleResponse(Messages.Initialize, 4000);
                }

                if (response != Responses.InitializeSuccess)
                {
                    Log($"Initialize received \"{response}\" response to \"{Messages.Initialize}\"");
                    await WaitForCleanup();
                    return false;
                }

                // Started only after the handshake, so that during the wake loop above nothing
                // else takes READY off messageQueue.
                StartLineConsumer();

                // HELP is read before any change is sent, so the mute checks below test the
                // device's real state rather than the initial property values.
                await LoadState();
                await UpdateState(PodKey.LeftSource, PodAudioSource.AudioInput);
                await UpdateState(PodKey.RightSource, PodAudioSource.AudioInput);
                // Each channel is muted, if it was not already, before its attenuation is set to
                // 0, and both channels are unmuted only after both attenuations are set.
                await UpdateState(PodKey.LowerAttenuationLimit, 0, true);
                if (!LeftMute)
                {
                    await UpdateState(PodKey.LeftMute, true);
                }
                if (!RightMute)
                {
                    await UpdateState(PodKey.RightMute, true);
                }
                await UpdateState(PodKey.LeftAttenuation, 0, true);
                await UpdateState(PodKey.RightAttenuation, 0, true);
                await UpdateState(PodKey.LeftMute, false);
                await UpdateState(PodKey.RightMute, false);

                StartPinger();
                Log("Initialize completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                LogException(ex, "Initializing SerialPodStream for port " + serialPort);
                await WaitForCleanup();
                return false;
            }
        }


        /// <summary>
        /// The prompt is queued before the bytes are written, so a reply that arrives before
        /// WriteAsync finishes still finds its command; a prompt whose reply never comes stays in
        /// the queue and is paired with the next reply instead.
        /// </summary>
        private async Task WriteLineAsync(string message)
        {
            messagesAwaitingReplies.Enqueue(message);
            if (exhaustiveLogging)
            {
                LogDebug("Sending: " + message);
            }
            await podWriter.WriteAsync(message + "\r");
        }

        /// <summary>
        /// Loops while reading is true, waiting 30 seconds and then sending the sync command, which
        /// goes through replyLock like every other command; a null or different reply is only
        /// logged and the loop goes on.
        /// </summary>
        private async void StartPinger()
        {
            while (reading)
            {
                await Task.Delay(PING_DELAY, pingerCancellationTokenSource.Token);
                if (pingerCancellationTokenSource.IsCancellationRequested) { return; }
                if (reading)
                {
                    string response = await SendMessageGetSimpleResponse(Messages.Sync, READ_TIMEOUT_MS);
                    if (response != Responses.SyncResponse)
                    {
                        LogError($"Ping received unexpected response \"{response}\" from message \"{Messages.Sync}\"");
                    }
                }
            }
        }

        /// <summary>
        /// Each pass reads what has arrived, splits it at carriage returns into lines collected in
        /// pendingMessages, and treats a '&gt;' at the start of a line as the end of a reply. For
        /// the bytes "INITOK\r&gt;": the CR at index 6 yields "INITOK" and start becomes 7, the
        /// '&gt;' at index 7 then pairs that one line with the oldest prompt, say "INIT", and
        /// queues it as a SimpleSerialMessage. pendingMessages survives between passes, so a reply
        /// spread over several reads is gathered until its '&gt;' arrives.
        /// </summary>
        public async void StartReader()
        {
            reading = true;
            readerRunning = true;
            var pendingMessages = new List<string>(100);
            while (reading && podPort.IsOpen)
            {
                if (!FetchNewData())
                {
                    await Task.Delay(READ_DELAY);
                    continue;
                }
                int start = 0;
                for (int i = 0; i < readBufferIndex; i++)
                {
                    // A carriage return at the start of a line gives an empty line, which is
                    // skipped rather than added to the reply.
                    if (i == start && readBuffer[i] == '\r')
                    {
                        start++;
                        continue;
                    }
                    // '>' ends a reply only at the start of a line; inside a line it stays part of
                    // the text, and a '>' with no lines collected is consumed without touching
                    // either queue or the prompt queue.
                    if (i == start && readBuffer[i] == '>')
                    {
                        if (pendingMessages.Count > 0)
                        {
                            // A reply of one line becomes a SimpleSerialMessage and a reply of
                            // several lines becomes a MultiLineSerialMessage; either goes to
                            // responseQueue when a prompt is waiting and to messageQueue when none
                            // is.
                            if (pendingMessages.Count == 1)
                            {
                                if (messagesAwaitingReplies.TryDequeue(out string expectedMessage))
                                {
                                    responseQueue.Enqueue(new SimpleSerialMessage(pendingMessages[0], expectedMessage));
                                }
                                else
                                {
                                    Log("Reader encountered seemingly unprompted Message: " + pendingMessages[0]);
                                    messageQueue.Enqueue(new SimpleSerialMessage(pendingMessages[0], null));
                                }
                            }
                            else
                            {
                                if (messagesAwaitingReplies.TryDequeue(out string expectedMessage))
                                {
                                    responseQueue.Enqueue(new MultiLineSerialMessage(pendingMessages, expectedMessage));
                                }
                                else
                                {
                                    messageQueue.Enqueue(new MultiLineSerialMessage(pendingMessages, null));
                                }
                            }
                        }
                        pendingMessages.Clear();
                        start++;
                        continue;
                    }
                    // Bytes are decoded as UTF-8 only once a whole line ending in a carriage
                    // return is present, so a line split across two reads is never decoded in
                    // halves.
                    if (readBuffer[i] == '\r')
                    {
                        string message = Encoding.UTF8.GetString(readBuffer, start, i - start);
                        pendingMessages.Add(message);
                        if (exhaustiveLogging)
                        {
                            LogDebug("Received: " + message);
                        }
                        start = i + 1;
                    }
                }
                // Bytes after the last line break, such as "HEL" from a partial "HELP" reply, are
                // moved to the front so the next read appends to them; with no leftover,
                // readBufferIndex simply drops to 0.
                if (start < readBufferIndex)
                {
                    Buffer.BlockCopy(readBuffer, start, readBuffer, 0, readBufferIndex - start);
                }
                readBufferIndex -= start;
            }
            readerRunning = false;
        }

        /// <summary>
        /// Delivers unprompted replies to messageReceived one at a time in arrival order, checking
        /// again every 50 ms when the queue is empty, until reading is cleared or the port closes.
        /// </summary>
        public async void StartLineConsumer()
        {
            consumerRunning = true;
            while (reading && podPort.IsOpen)
            {
                if (messageQueue.TryDequeue(out SerialMessage message))
                {
                    messageReceived(message);
                }
                else
                {
                    await Task.Delay(READ_DELAY);
                }
            }
            consumerRunning = false;
        }

        /// <summary>
        /// Holds replyLock for the whole exchange, so only one command through these Send methods
        /// waits for its reply at a time. After writing, it polls responseQueue every 50 ms and
        /// returns the text of the first reply whose prompt equals the message, discarding others;
        /// the timeout is checked after each dequeue attempt, so with the default 2000 ms there are
        /// roughly 40 polls before null is returned.
        /// </summary>
        public async Task<string> SendMessageGetSimpleResponse(string message, int timeoutMS = READ_TIMEOUT_MS)
        {
            await replyLock.WaitAsync();
            try
            {
                await WriteLineAsync(message);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (true)
                {
                    if (responseQueue.TryDequeue(out SerialMessage response))
                    {
                        if (response.GetMessagePrompt() != message)
                        {
                            // The late reply to a message that timed out before this one: dropped
                            LogError($"Prompt Mismatch. Expected \"{message}\" Received \"{response.GetMessagePrompt()}\"");
                        }
                        else
                        {
                            return response.GetMessage();
                        }
                    }
                    // The timeout only ends the wait: the command stays in
                    // messagesAwaitingReplies, and its reply is still paired with it if it arrives
                    // later.
                    if (sw.ElapsedMilliseconds > timeoutMS)
                    {
                        LogWarning($"Sent Pod message \"{message}\". Did not receive response before timeout of {timeoutMS} ms.");
                        return null;
                    }
                    await Task.Delay(READ_DELAY);
                }
            }
            finally
            {
                replyLock.Release();
            }
        }

        /// <summary>
        /// Same exchange as SendMessageGetSimpleResponse, but returns every line of the matching
        /// reply, as LoadState and DumpInfo need for HELP and INFO; null means the timeout passed.
        /// </summary>
        public async Task<string[]> SendMessageGetMultiResponse(string message, int timeoutMS = READ_TIMEOUT_MS)
        {
            await replyLock.WaitAsync();
            try
            {
                await WriteLineAsync(message);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (true)
                {
                    if (responseQueue.TryDequeue(out SerialMessage response))
                    {
                        if (response.GetMessagePrompt() != message)
                        {
                            // The late reply to a message that timed out before this one: dropped
                            LogError($"Prompt Mismatch. Expected \"{message}\" Received \"{response.GetMessagePrompt()}\"");
                        }
                        else
                        {
                            return response.GetMessages();
                        }
                    }
                    if (sw.ElapsedMilliseconds > timeoutMS)
                    {
                        LogWarning($"Sent Pod message \"{message}\". Did not receive response before timeout of {timeoutMS} ms.");
                        return null;
                    }
                    await Task.Delay(READ_DELAY);
                }
            }
            finally
            {
                replyLock.Release();
            }
        }

        /// <summary>
        /// Same exchange again, but returns the whole paired reply object, prompt included, leaving
        /// the caller to decide between one line and many; null means the timeout passed.
        /// </summary>
        public async Task<SerialMessage> SendMessageGetResponse(string message, int timeoutMS = READ_TIMEOUT_MS)
        {
            await replyLock.WaitAsync();
            try
            {
                await WriteLineAsync(message);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (true)
                {
                    if (responseQueue.TryDequeue(out SerialMessage response))
                    {
                        if (response.GetMessagePrompt() != message)
                        {
                            // The late reply to a message that timed out before this one: dropped
                            LogError($"Prompt Mismatch. Expected \"{message}\" Received \"{response.GetMessagePrompt()}\"");
                        }
                        else
                        {
                            return response;
                        }
                    }
                    if (sw.ElapsedMilliseconds > timeoutMS)
                    {
                        LogWarning($"Sent Pod message \"{message}\".  Did not receive response before timeout of {timeoutMS} ms.");
                        return null;
                    }
                    await Task.Delay(READ_DELAY);
                }
            }
            finally
            {
                replyLock.Release();
            }
        }

        /// <summary>
        /// Appends whatever has arrived to the free end of readBuffer and reports whether any bytes
        /// were added; checking BytesToRead first keeps the reader from sitting inside Read when
        /// nothing is waiting.
        /// </summary>
        private bool FetchNewData()
        {
            if (podPort.BytesToRead > 0)
            {
                int read = podPort.BaseStream.Read(readBuffer, readBufferIndex, READ_BUFFER_SIZE - readBufferIndex);
                if (read == 0)
                {
                    return false;
                }
                readBufferIndex += read;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores a raw integer into the matching property: boolean settings take any nonzero value
        /// as true, the two source keys are cast to PodAudioSource without a range check, and any
        /// key without a case, PodKey.MAX included, throws.
        /// </summary>
        private void UpdateValue(PodKey key, int value)
        {
            switch (key)
            {
                case PodKey.FirmwareVersion:
                    FirmwareVersion = value;
                    break;
                case PodKey.RightMute:
                    RightMute = value != 0;
                    break;
                case PodKey.LeftMute:
                    LeftMute = value != 0;
                    break;
                case PodKey.RightPulsing:
                    RightPulsing = value != 0;
                    break;
                case PodKey.LeftPulsing:
                    LeftPulsing = value != 0;
                    break;
                case PodKey.RightSource:
                    RightSource = (PodAudioSource)value;
                    break;
                case PodKey.LeftSource:
                    LeftSource = (PodAudioSource)value;
                    break;
                case PodKey.RightAttenuation:
                    RightAttenuation = value;
                    break;
                case PodKey.LeftAttenuation:
                    LeftAttenuation = value;
                    break;
                case PodKey.RightFilterType:
                    RightFilterType = value;
                    break;
                case PodKey.LeftFilterType:
                    LeftFilterType = value;
                    break;
                case PodKey.RightPreampGain:
                    RightPreampGain = value;
                    break;
                case PodKey.LeftPreampGain:
                    LeftPreampGain = value;
                    break;
                case PodKey.RightFilterFreq:
                    RightFilterFreq = value;
                    break;
                case PodKey.LeftFilterFreq:
                    LeftFilterFreq = value;
                    break;
                case PodKey.SineFreq:
                    SineFreq = value;
                    break;
                case PodKey.MicSelect:
                    MicSelectEna = value != 0;
                    break;
                case PodKey.MemoryStoreIndex:
                    MemoryStoreIndex = value;
                    break;
                case PodKey.MemoryStoreValue:
                    MemoryStoreValue = value;
                    break;
                case PodKey.MemoryAutoIndex:
                    MemoryAutoIndex = value != 0;
                    break;
                case PodKey.SetSync:
                    SetSync = value;
                    break;
                case PodKey.PulsePresentTime:
                    PulsePresentTime = value;
                    break;
                case PodKey.PulseMuteTime:
                    PulseMuteTime = value;
                    break;
                case PodKey.LowerAttenuationLimit:
                    LowerAttenuationLimit = value;
                    break;
                case PodKey.UpperAttenuationLimit:
                    UpperAttenuationLimit = value;
                    break;
                case PodKey.SineFreqCal:
                    SineFreqCal = value;
                    break;
                case PodKey.RightFreqCal:
                    RightFreqCal = value;
                    break;
                case PodKey.LeftFreqCal:
                    LeftFreqCal = value;
                    break;
                case PodKey.RightVUMeter:
                    RightVUMeter = value;
                    break;
                case PodKey.LeftVUMeter:
                    LeftVUMeter = value;
                    break;
                case PodKey.DialCount:
                    DialCount = value;
                    break;
                case PodKey.KeysRead:
                    KeysRead = value;
                    break;
                case PodKey.DialReset:
                    DialReset = value;
                    break;
                default:
                    throw new Exception($"Unexpected Pod Key: {key}");
            }
        }

        /// <summary>
        /// Each HELP line must start with "NAME=VALUE" followed by a space, as in "NAME=350 text",
        /// which gives key text "NAME" and value 350. A line with no space throws here, one with no
        /// '=' throws on parts[1], and a non-numeric value throws in int.Parse; a key that
        /// TranslateKey maps to PodKey.MAX is only logged. A timed-out HELP gives null and the
        /// foreach throws, which Initialize's handler turns into a false result.
        /// </summary>
        private async Task LoadState()
        {
            string[] helpLines = await SendMessageGetMultiResponse(Messages.Help, 6000);
            foreach (string line in helpLines)
            {
                int spaceIndex = line.IndexOf(" ");
                if (spaceIndex == -1)
                {
                    throw new Exception("No space found in: " + line);
                }
                string[] parts = line.Substring(0, spaceIndex).Split('=');
                int value = int.Parse(parts[1]);
                PodKey key = PodManager.TranslateKey(parts[0]);
                if (key != PodKey.MAX)
                {
                    UpdateValue(key, value);
                }
                else
                {
                    LogWarning("Unsupported PodKey: " + parts[0]);
                }
            }
        }

        /// <summary>
        /// Sends INFO and writes all of its reply lines to the Unity console under one "Info:"
        /// heading.
        /// </summary>
        public async Task DumpInfo()
        {
            string[] infoLines = await SendMessageGetMultiResponse(Messages.Info, 6000);
            UnityEngine.Debug.Log("Info: \n" + string.Join("\n", infoLines));
        }

        /// <summary>
        /// Sends "KEY=value" using TranslateKey for the key text; the reply is only logged when
        /// showOutput is true, and the cached property is set to the value whether or not a reply
        /// arrived.
        /// </summary>
        public async Task UpdateState(PodKey key, int value, bool showOutput = true)
        {
            string response = await SendMessageGetSimpleResponse($"{PodManager.TranslateKey(key)}={value}", READ_TIMEOUT_MS);
            if (showOutput)
            {
                UnityEngine.Debug.Log($"Message \"{PodManager.TranslateKey(key)}={value}\" gave {response}");
            }
            UpdateValue(key, value);
        }

        /// <summary>
        /// Only the six on/off keys are accepted; true is sent as 1 and false as 0, and any other
        /// key throws ArgumentException before anything is written.
        /// </summary>
        public async Task UpdateState(PodKey key, bool value)
        {
            switch (key)
            {
                case PodKey.RightMute:
                case PodKey.LeftMute:
                case PodKey.RightPulsing:
                case PodKey.LeftPulsing:
                case PodKey.MicSelect:
                case PodKey.MemoryAutoIndex:
                    break;
                default:
                    throw new ArgumentException($"Unexpected PodKey for UpdateState to bool: {key}", nameof(key));
            }
            await UpdateState(key, value ? 1 : 0);
        }

        /// <summary>
        /// Only the two source keys are accepted, and the enum is sent as its integer value.
        /// </summary>
        public async Task UpdateState(PodKey key, PodAudioSource value)
        {
            switch (key)
            {
                case PodKey.RightSource:
                case PodKey.LeftSource:
                    break;
                default:
                    throw new ArgumentException($"Unexpected PodKey for UpdateState to PodAudioSource: {key}", nameof(key));
            }
            await UpdateState(key, (int)value);
        }

        /// <summary>
        /// Writes only to the file log and only with exhaustiveLogging; the timestamp is local time
        /// with its offset, and each line break in the text is followed by four spaces so
        /// continuation lines stay indented.
        /// </summary>
        private void LogDebug(string line)
        {
            if (!exhaustiveLogging)
                return;
            Logger.PushLine($"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] {line.Replace("\n", "\n    ")}");
        }

        /// <summary>
        /// Log, LogWarning and LogError always write to the Unity console with a "Pod: " prefix and
        /// copy the line to the file log only when exhaustiveLogging is set.
        /// </summary>
        private void Log(string line)
        {
            UnityEngine.Debug.Log("Pod: " + line);
            if (!exhaustiveLogging)
                return;
            Logger.PushLine($"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] {line.Replace("\n", "\n    ")}");
        }

        private void LogWarning(string line)
        {
            UnityEngine.Debug.LogWarning("Pod: " + line);
            if (!exhaustiveLogging)
                return;
            Logger.PushLine($"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] {line.Replace("\n", "\n    ")}");
        }

        private void LogError(string line)
        {
            UnityEngine.Debug.LogError("Pod: " + line);
            if (!exhaustiveLogging)
                return;
            Logger.PushLine($"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] {line.Replace("\n", "\n    ")}");
        }

        /// <summary>
        /// The Unity console always gets the full exception as a warning; the file log, only with
        /// exhaustiveLogging, gets the context line followed by indented Message, Source and Trace
        /// blocks, each left out when empty.
        /// </summary>
        private void LogException(Exception ex, string context)
        {
            UnityEngine.Debug.LogWarning($"Pod Exception caught for context {context}: {ex}");
            if (!exhaustiveLogging)
                return;
            var lines = new List<string>
            {
                $"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] Exception caught for context: {context}"
            };
            if (!string.IsNullOrEmpty(ex.Message))
            {
                lines.Add("  Message:");
                lines.Add(IndentString(ex.Message));
            }
            if (!string.IsNullOrEmpty(ex.Source))
            {
                lines.Add("  Source:");
                lines.Add(IndentString(ex.Source));
            }
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                lines.Add("  Trace:");
                lines.Add(IndentString(ex.StackTrace));
            }
            Logger.PushLines(lines.ToArray());
        }

        /// <summary>
        /// Indents every line of the input by four spaces, so "a\nb" becomes "    a\n    b".
        /// </summary>
        private static string IndentString(string input)
        {
            return "    " + input.Replace("\n", "\n    ");
        }

        /// <summary>
        /// Clears reading so the loops leave on their next check, then disposes the writer before
        /// the port it wraps and nulls both; unlike WaitForCleanup it neither waits for the loops
        /// nor cancels the pinger's wait.
        /// </summary>
        private void CleanUp()
        {
            reading = false;
            podWriter?.Dispose();
            podWriter = null;
            if (podPort != null)
            {
                if (podPort.IsOpen)
                {
                    podPort.Close();
                }
                podPort.Dispose();
                podPort = null;
            }
        }

        #region IDisposable Support
        /// <summary>
        /// disposedValue makes repeated calls do nothing, and the port and writer are only released
        /// when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CleanUp();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
