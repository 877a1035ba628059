/*
 * Holds sets of exact handler names and name prefixes whose requests get no automatic audit log
 * entry. The fluent methods drop null, empty or whitespace input and return the same object, so
 * calls can be chained. Matches is the check itself. AutomaticAuditLogSettings keeps one shared
 * instance, and MessageHandler consults it together with its own per-dispatcher options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENREVIA.Framework.Backend.Services;

namespace FENREVIA.Framework.Backend;

public class AutomaticAuditLogIgnoreOptions
{
    public ISet<string> HandlerNames { get; } = new HashSet<string>(StringComparer.Ordinal);

    public ISet<string> HandlerPrefixes { get; } = new HashSet<string>(StringComparer.Ordinal);

    public AutomaticAuditLogIgnoreOptions IgnoreHandler(string handlerName)
    {
        if (!string.IsNullOrWhiteSpace(handlerName))
        {
            HandlerNames.Add(handlerName);
        }

        return this;
    }

    public AutomaticAuditLogIgnoreOptions IgnoreHandlers(params string[] handlerNames)
    {
        foreach (var handlerName in handlerNames)
        {
            IgnoreHandler(handlerName);
        }

        return this;
    }

    public AutomaticAuditLogIgnoreOptions IgnorePrefix(string handlerPrefix)
    {
        if (!string.IsNullOrWhiteSpace(handlerPrefix))
        {
            HandlerPrefixes.Add(handlerPrefix);
        }

        return this;
    }

    public AutomaticAuditLogIgnoreOptions IgnorePrefixes(params string[] handlerPrefixes)
    {
        foreach (var handlerPrefix in handlerPrefixes)
        {
            IgnorePrefix(handlerPrefix);
        }

        return this;
    }

    /// <summary>
    /// The test is ordinal and case-sensitive, and either an exact name or any stored prefix is
    /// enough. With prefix "Get", "GetUser" matches but "getUser" does not.
    /// </summary>
    internal bool Matches(string handlerName)
    {
        return HandlerNames.Contains(handlerName)
            || HandlerPrefixes.Any(prefix => handlerName.StartsWith(prefix, StringComparison.Ordinal));
    }
}

public static class AutomaticAuditLogSettings
{
    public static AutomaticAuditLogIgnoreOptions GlobalIgnores { get; } = new();

    public static void ConfigureGlobalIgnores(Action<AutomaticAuditLogIgnoreOptions> configure)
    {
        configure(GlobalIgnores);
    }
}
