// The start: does Unity's part for the pod scripts, and no more.
//   dotnet run --project example -- PORT   the game's part for PodManager on the pod at PORT
//   dotnet run --project example           the scene with PodStateVisualizer; a typed line goes into
//                                          input A, or into input B when it starts with "B "
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Stimuli.Pod;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// With no arguments it runs the scene and returns 0. Otherwise it connects to args[0] and
    /// returns 1 if Initialize fails; if it connects, it applies a fixed setup, waits for Enter,
    /// then releases the pod.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            RunVisualizerScene();
            return 0;
        }
        Console.WriteLine("Ports: " + string.Join(", ", PodManager.GetPorts()));
        bool connected = await PodManager.Initialize(args[0]);
        Console.WriteLine("Initialize: " + connected);
        if (!connected)
            return 1;
        // PodInUse only sticks on a connected pod, as PodManagerTests shows, so it is set after a
        // successful Initialize.
        PodManager.PodInUse = true;
        await PodManager.DumpInfo();
        await PodManager.PrepareToneFilter(1000);
        await PodManager.PrepareNarrowbandFilter(2000);
        await PodManager.PrepareBroadbandFilter();
        // Attenuation goes to the pod in tenths: 35.5 arrives as LA=RA=355.
        await PodManager.SetAttenuation(35.5);
        await PodManager.SetGain(6);
        await PodManager.UpdatePodValue(PodKey.SineFreq, 500);
        Console.WriteLine("Connected; press Enter to release the pod.");
        Console.ReadLine();
        PodManager.PodInUse = false;
        PodManager.Release();
        return 0;
    }

    // Like Unity's scene loading: the component gets its [SerializeField] fields, Start once, then Update every frame,
    // and OnDestroy when the scene ends.
    static void RunVisualizerScene()
    {
        var visualizer = new PodStateVisualizer();
        Text titleA = new Text(), titleB = new Text(), outputA = new Text(), outputB = new Text();
        InputField inputA = new InputField(), inputB = new InputField();
        // Keys must match the visualizer's [SerializeField] field names; the loop below throws on
        // any such field without a key.
        var scene = new Dictionary<string, object>
        {
            ["titleA"] = titleA, ["titleB"] = titleB, ["outputWindowA"] = outputA, ["outputWindowB"] = outputB,
            ["inputWindowA"] = inputA, ["inputWindowB"] = inputB
        };
        foreach (FieldInfo field in typeof(PodStateVisualizer).GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (field.IsDefined(typeof(SerializeField)))
                field.SetValue(visualizer, scene[field.Name]);
        }
        // Start runs once after the fields are filled, so the titles printed next show what Start
        // set.
        Call(visualizer, "Start");
        Console.WriteLine($"Title A: {titleA.text}, input A interactable: {inputA.interactable}");
        Console.WriteLine($"Title B: {titleB.text}, input B interactable: {inputB.interactable}");

        // A background thread queues console lines because ReadLine blocks, which lets the frame
        // loop keep calling Update; end of input completes the queue.
        var typed = new BlockingCollection<string>();
        new Thread(() =>
        {
            string typedLine;
            while ((typedLine = Console.ReadLine()) != null)
                typed.Add(typedLine);
            typed.CompleteAdding();
        }) { IsBackground = true }.Start();
        // IsCompleted turns true only once adding has ended and the queue is empty.
        while (!typed.IsCompleted)
        {
            if (typed.TryTake(out string line))
            {
                // Only an exact "B " prefix picks B, and the prefix is stripped: "B INFO" puts
                // "INFO" in B, while "b INFO" goes whole into A.
                bool toB = line.StartsWith("B ");
                InputField input = toB ? inputB : inputA;
                if (input.interactable)
                {
                    input.text = toB ? line.Substring(2) : line;
                    // Return counts as pressed for this one frame and is cleared after Update, so
                    // one line submits once.
                    Input.KeyDown = KeyCode.Return;
                }
                else
                    Console.WriteLine($"Input {(toB ? "B" : "A")} is not interactable.");
            }
            // Each output is printed only past its old length: "ab" growing to "abcd" prints "cd".
            string outputABefore = outputA.text, outputBBefore = outputB.text;
            Call(visualizer, "Update");
            Input.KeyDown = KeyCode.None;
            if (outputA.text != outputABefore)
                Console.WriteLine("Output A: " + outputA.text.Substring(outputABefore.Length));
            if (outputB.text != outputBBefore)
                Console.WriteLine("Output B: " + outputB.text.Substring(outputBBefore.Length));
            Thread.Sleep(16);
        }
        Call(visualizer, "OnDestroy");
    }

    /// <summary>
    /// Unity's messages are private here, so they are found by name among non-public instance
    /// methods and called with no arguments.
    /// </summary>
    static void Call(MonoBehaviour component, string message)
    {
        component.GetType().GetMethod(message, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(component, null);
    }
}
