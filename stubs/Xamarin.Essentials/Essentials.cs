// Stand-in for Xamarin.Essentials (the served package's netstandard build throws on every call).
// Written from WelviTix's uses only: AppInfo.Version and DeviceInfo.Platform, answered as the UWP
// platform build would, since the host stands in for the UWP head.
using System;
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        /// <summary>
        /// The running program's version: the entry assembly's, or 1.0.0.0 when there is none.
        /// </summary>
        public static Version Version => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.UWP;
    }

    /// <summary>
    /// A platform, compared by name.
    /// </summary>
    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        private readonly string name;

        private DevicePlatform(string name)
        {
            this.name = name;
        }

        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");

        public static DevicePlatform macOS { get; } = new DevicePlatform("macOS");

        public bool Equals(DevicePlatform other) => string.Equals(name, other.name);

        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);

        public override int GetHashCode() => name == null ? 0 : name.GetHashCode();

        public override string ToString() => name ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }
}
