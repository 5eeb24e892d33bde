/*
 * Pools reusable T instances in a stack of free ones and a list of ones in use, and InitializePool
 * must run before any other call since it creates both collections. GetInstance may create a new
 * instance before popping one, ReleaseInstance moves an instance back to the free stack, and
 * subclasses customize creation and release cleanup through the virtual hooks.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class ObjectPool<T> : MonoBehaviour where T : new()
{
    protected bool _poolInitialized = false;
    protected int _instanceCount = 0;
    protected int _usedInstanceCount = 0;
    private Stack<T> _availableInstances = null;
    protected List<T> _usedInstances = null;

    protected void InitializePool(int initialInstanceCount)
    {
        _availableInstances = new Stack<T>();
        _usedInstances = new List<T>();

        _poolInitialized = true;

        for (int i = 0; i < initialInstanceCount; i++)
            CreateNewInstance();
    }

    protected T GetInstance()
    {
        if (_usedInstanceCount >= _instanceCount)
            CreateNewInstance();

        _usedInstances.Add(_availableInstances.Pop());
        _usedInstanceCount = _usedInstances.Count;
        // The instance just popped sits at the end of the used list, so it is returned from there.
        return _usedInstances[_usedInstances.Count - 1];
    }

    protected void ReleaseInstance(T instance)
    {
        // The cleanup hook runs before the instance becomes available again.
        ReleaseInstanceInternal(instance);
        _availableInstances.Push(instance);
        _usedInstances.Remove(instance);
        _usedInstanceCount = _usedInstances.Count;
    }

    protected void ReleaseAll()
    {
        if (_usedInstances == null)
            return;

        // The count is captured once and index 0 is released each pass, because every release
        // removes that entry and shifts the rest down.
        for (int k = _usedInstances.Count, i = 0; i < k; i++)
            ReleaseInstance(_usedInstances[0]);
    }

    protected virtual void ReleaseInstanceInternal(T instance) { }

    private void CreateNewInstance()
    {
        var newInstance = CreateNewInstanceInternal();
        _availableInstances.Push(newInstance);
        _instanceCount =  _availableInstances.Count;
    }

    protected virtual T CreateNewInstanceInternal()
    {
        // The new() constraint guarantees a parameterless constructor for this call.
        return Activator.CreateInstance<T>();
    }
}
