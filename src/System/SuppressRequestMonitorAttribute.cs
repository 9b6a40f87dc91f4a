/*
 * Marks a class, method or parameter as excluded from request monitoring; the attribute carries no
 * data, and derived classes and overrides inherit it.
 */
using BelraNo.DependencyInjection;

namespace System;

/// <summary>
/// 禁用请求监控
/// </summary>
[SuppressSniffer]
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Parameter
    , Inherited = true, AllowMultiple = false)]
public sealed class SuppressRequestMonitorAttribute : Attribute
{
    /// <summary>
    /// Takes no arguments, so the attribute is applied bare, at most once per target.
    /// </summary>
    public SuppressRequestMonitorAttribute()
    {
    }
}
