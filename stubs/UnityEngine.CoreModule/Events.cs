// Stand-in for UnityEngine.CoreModule (UnityEngine.Events): UnityEvent and its listeners as the plug-in uses them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events;

public class UnityAction : Il2CppSystem.Object
{
    readonly Action call;
    public UnityAction(Action call) => this.call = call;
    public void Invoke() => call();
    public static implicit operator UnityAction(Action call) => call == null ? null : new UnityAction(call);
}

public class UnityAction<T0> : Il2CppSystem.Object
{
    readonly Action<T0> call;
    public UnityAction(Action<T0> call) => this.call = call;
    public void Invoke(T0 arg0) => call(arg0);
    public static implicit operator UnityAction<T0>(Action<T0> call) => call == null ? null : new UnityAction<T0>(call);
}

public abstract class UnityEventBase : Il2CppSystem.Object
{
    public abstract void RemoveAllListeners();
    public abstract int GetListenerCount();
}

public class UnityEvent : UnityEventBase
{
    readonly List<UnityAction> calls = new();
    public void AddListener(UnityAction call) => calls.Add(call);
    /// <summary>
    /// Removal matches the wrapper object by reference, so converting the same Action a second time
    /// removes nothing, unlike Unity, which compares delegates by target and method.
    /// </summary>
    public void RemoveListener(UnityAction call) => calls.Remove(call);
    public override void RemoveAllListeners() => calls.Clear();
    public override int GetListenerCount() => calls.Count;
    public void Invoke() { foreach (var c in calls.ToList()) c.Invoke(); }
}

public class UnityEvent<T0> : UnityEventBase
{
    readonly List<UnityAction<T0>> calls = new();
    public void AddListener(UnityAction<T0> call) => calls.Add(call);
    public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
    public override void RemoveAllListeners() => calls.Clear();
    public override int GetListenerCount() => calls.Count;
    public void Invoke(T0 arg0) { foreach (var c in calls.ToList()) c.Invoke(arg0); }
}
