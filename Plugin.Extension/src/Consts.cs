/*
 * Groups compile-time constants for licensing, the user PIN, remote logging endpoints and release
 * identification.
 */
using System.Diagnostics.CodeAnalysis;

namespace Plugin.Extension;

public static class Consts
{
    public const int PluginLicenseModuleId = 21016318;
    public const string IikoUserPin = "<iiko-user-pin>";

    public const string SentryDsn = "https://<sentry-public-key>@sentry.example/49";
    public const string ElkUrl = "https://logs.elk.example";
    /// <summary>
    /// Because these are const fields, each referencing assembly takes in their values when it is
    /// compiled.
    /// </summary>
    public const string ReleaseVersion = "0.5.1";
    public const string ReleaseType = "dev";
    public const string ProjectName = "iiko-ixtano";
    public const string SourceName = "plugin";
    public const string PluginName = "IxtanoPlugin";
}
