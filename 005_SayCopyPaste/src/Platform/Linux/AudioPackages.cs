namespace SayCopyPaste.Platform.Linux;

/// <summary>
/// The distro packages that provide the recording tools, grouped by the package manager the
/// distro ships.
/// </summary>
/// <param name="Debian">Debian, Ubuntu and the rest of the apt family.</param>
/// <param name="Fedora">Fedora, RHEL and the rest of the dnf family.</param>
/// <param name="Arch">Arch and its rolling derivatives.</param>
/// <param name="Suse">openSUSE Tumbleweed, Leap and SLE.</param>
/// <param name="Alpine">Alpine, the usual base of minimal containers and appliances.</param>
/// <param name="Generic">Wording that fits whatever distro is in front of you.</param>
internal readonly record struct AudioPackages(
    string Debian,
    string Fedora,
    string Arch,
    string Suse,
    string Alpine,
    string Generic)
{
    /// <summary>
    /// Each column holds a space-separated package list for one package-manager family; Generic is
    /// a sentence rather than package names, for distros none of the other columns cover. Keep the
    /// argument order matching the constructor's parameter order, since the values are positional.
    /// </summary>
    public static readonly AudioPackages Recording = new(
        "pipewire-bin pulseaudio-utils",
        "pipewire-utils pulseaudio-utils",
        "pipewire libpulse",
        "pipewire-tools pulseaudio-utils",
        "pipewire-tools pulseaudio-utils",
        "install your distribution's PipeWire or PulseAudio recording tools (pw-record or parec), or ffmpeg");

    /// <summary>
    /// The recorders, in order of preference: <c>pw-record</c> for PipeWire, <c>parec</c> for
    /// PulseAudio, and <c>ffmpeg</c> as the last resort.
    /// </summary>
    public static readonly IReadOnlyList<string> Recorders =
        ["pw-record", "parec", "ffmpeg"];
}
