// Stand-in for the game engine (Unity): the frame loop (driven by EngineLoop), coroutines, Time and async operations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

// Driver API (not Unity API): the example and the tests run frames with it.
public static class EngineLoop
{
    public static void Frame(float dt = 1f / 60f)
    {
        Time.Advance(dt);
        foreach (var mb in Behaviours())
            if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; Messages.Send(mb, "Start"); }
        // FixedUpdate runs exactly once per Frame call here, whatever dt is; Unity runs it on a
        // fixed timestep, so one frame may get none, one or several calls.
        Each("FixedUpdate");
        Each("Update");
        Coroutine.RunAll(false);
        Each("LateUpdate");
        Canvas.ForceUpdateCanvases();
        Coroutine.RunAll(true);
        Object.FlushDestroys();
        Input.EndFrame();
    }

    public static void Run(float seconds, float dt = 1f / 60f)
    {
        int n = Mathf.Max(1, Mathf.RoundToInt(seconds / dt));
        for (int i = 0; i < n; i++) Frame(dt);
    }

    public static void Focus(bool hasFocus)
    {
        foreach (var mb in Behaviours()) if (mb.isActiveAndEnabled) Messages.Send(mb, "OnApplicationFocus", hasFocus);
    }

    public static void Quit()
    {
        foreach (var mb in Behaviours()) if (mb.isActiveAndEnabled) Messages.Send(mb, "OnApplicationQuit");
        Application.RaiseQuitting();
    }

    static MonoBehaviour[] Behaviours() => MonoBehaviour.all.ToArray();

    static void Each(string message)
    {
        foreach (var mb in Behaviours())
            if (mb.started && mb.isActiveAndEnabled) Messages.Send(mb, message);
    }
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }

    internal static void Advance(float dt)
    {
        frameCount++;
        unscaledDeltaTime = dt;
        unscaledTime += dt;
        deltaTime = dt * timeScale;
        time += deltaTime;
    }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}

public sealed class WaitForEndOfFrame : YieldInstruction { }

public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; private set; }
    internal void Complete() => isDone = true;
}

// A running routine: a stack of IEnumerators (nested routines run inside their parent) and what it waits for.
public sealed class Coroutine : YieldInstruction
{
    static readonly List<Coroutine> running = new();
    internal MonoBehaviour owner;
    readonly Stack<IEnumerator> stack = new();
    object wait;
    int waitFrame;
    float waitUntil;
    internal bool done;

    Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var c = new Coroutine(owner, routine);
        running.Add(c);
        c.Step();
        return c;
    }

    internal void Stop() { done = true; running.Remove(this); }

    internal static void StopWhere(Predicate<Coroutine> match)
    {
        foreach (var c in running.Where(c => match(c)).ToArray()) c.Stop();
    }

    internal static void RunAll(bool endOfFrame)
    {
        foreach (var c in running.ToArray())
        {
            if (c.done) continue;
            // Coroutines stop here only when the owner has been destroyed; unlike Unity,
            // deactivating the owner's GameObject does not stop them, so they keep stepping.
            if (!c.owner) { c.Stop(); continue; }
            if (c.Ready(endOfFrame)) c.Step();
        }
    }

    bool Ready(bool endOfFrame)
    {
        if (wait is WaitForEndOfFrame) return endOfFrame;
        if (endOfFrame || Time.frameCount <= waitFrame) return false;
        return wait switch
        {
            WaitForSeconds => Time.time >= waitUntil,
            AsyncOperation op => op.isDone,
            Coroutine c => c.done,
            _ => true
        };
    }

    void Step()
    {
        while (stack.Count > 0)
        {
            if (done) return;
            IEnumerator top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Stop(); return; }
            if (!more) { stack.Pop(); continue; }
            object y = top.Current;
            if (y is IEnumerator nested) { stack.Push(nested); continue; }
            wait = y;
            waitFrame = Time.frameCount;
            if (y is WaitForSeconds ws) waitUntil = Time.time + ws.seconds;
            return;
        }
        Stop();
    }
}
