using System;
/// <summary>
/// The running build as both programs print it: Major.Minor.Build of the assembly version, and the
/// Windows build number that diagnostics report.
/// </summary>
public static class RuntimeBuild {
    public static readonly string Version = Format(typeof(RuntimeBuild).Assembly.GetName().Version);
    public static int OsBuild { get { return Environment.OSVersion.Version.Build; } }
    static string Format(System.Version version) { return version.Major + "." + version.Minor + "." + version.Build; }
}
