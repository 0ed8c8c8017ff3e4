// SKELETON: signatures only, to be filled in by the ManagedBass stand-in work.
namespace ManagedBass;

public enum Errors { OK = 0, Memory = 1, FileOpen = 2, Driver = 3, Handle = 5, Format = 6, Position = 7, Init = 8, Start = 9, Already = 14, NotAvailable = 37, Device = 23, Busy = 46, Unknown = -1 }
public enum PlaybackState { Stopped = 0, Playing = 1, Stalled = 2, Paused = 3, PausedDevice = 4 }
[Flags] public enum BassFlags { Default = 0, Float = 0x100, Decode = 0x200000, Prescan = 0x20000 }
public enum ChannelAttribute { Volume = 2 }
public enum Configuration { GlobalStreamVolume = 5, NetTimeOut = 11, NetReadTimeOut = 37, IncludeDefaultDevice = 36 }
public enum TagType { META = 5 }
public enum StreamSystem { NoBuffer = 0 }
[Flags] public enum DeviceInitFlags { Default = 0 }
public enum ChannelType { Unknown = 0, WAV = 0x10000 }
public delegate void FileCloseProcedure(IntPtr user);
public delegate long FileLengthProcedure(IntPtr user);
public delegate int FileReadProcedure(IntPtr buffer, int length, IntPtr user);
public delegate bool FileSeekProcedure(long offset, IntPtr user);
public delegate void DownloadProcedure(IntPtr buffer, int length, IntPtr user);
public sealed class FileProcedures { public FileCloseProcedure Close = null!; public FileLengthProcedure Length = null!; public FileReadProcedure Read = null!; public FileSeekProcedure Seek = null!; }
public struct DeviceInfo { public string Name; public bool IsDefault; public bool IsEnabled; }
public struct ChannelInfo { public int Frequency; public int Channels; public BassFlags Flags; public ChannelType ChannelType; }

public static class Bass
{
    public static Version Version => new(2, 4);
    public static Errors LastError { get; private set; }
    public static int CurrentDevice { get; set; }
    public static bool Init(int device, int frequency, DeviceInitFlags flags, IntPtr win, IntPtr clsid) => throw new NotImplementedException();
    public static bool Free() => throw new NotImplementedException();
    public static bool Start() => throw new NotImplementedException();
    public static bool GetDeviceInfo(int device, out DeviceInfo info) => throw new NotImplementedException();
    public static bool Configure(Configuration option, bool value) => throw new NotImplementedException();
    public static bool Configure(Configuration option, int value) => throw new NotImplementedException();
    public static int GetConfig(Configuration option) => throw new NotImplementedException();
    public static int CreateStream(IntPtr memory, long offset, long length, BassFlags flags) => throw new NotImplementedException();
    public static int CreateStream(StreamSystem system, BassFlags flags, FileProcedures procedures, IntPtr user) => throw new NotImplementedException();
    public static int CreateStream(string file, long offset, long length, BassFlags flags) => throw new NotImplementedException();
    public static int CreateStream(string url, int offset, BassFlags flags, DownloadProcedure? procedure, IntPtr user) => throw new NotImplementedException();
    public static bool StreamFree(int handle) => throw new NotImplementedException();
    public static bool ChannelPlay(int handle, bool restart = false) => throw new NotImplementedException();
    public static bool ChannelStop(int handle) => throw new NotImplementedException();
    public static PlaybackState ChannelIsActive(int handle) => throw new NotImplementedException();
    public static ChannelInfo ChannelGetInfo(int handle) => throw new NotImplementedException();
    public static long ChannelGetLength(int handle) => throw new NotImplementedException();
    public static long ChannelGetPosition(int handle) => throw new NotImplementedException();
    public static bool ChannelSetPosition(int handle, long position) => throw new NotImplementedException();
    public static double ChannelBytes2Seconds(int handle, long position) => throw new NotImplementedException();
    public static long ChannelSeconds2Bytes(int handle, double position) => throw new NotImplementedException();
    public static bool ChannelSetAttribute(int handle, ChannelAttribute attribute, float value) => throw new NotImplementedException();
    public static bool ChannelGetAttribute(int handle, ChannelAttribute attribute, out float value) => throw new NotImplementedException();
    public static bool ChannelSlideAttribute(int handle, ChannelAttribute attribute, float value, int time) => throw new NotImplementedException();
    public static bool ChannelSetDevice(int handle, int device) => throw new NotImplementedException();
    public static IntPtr ChannelGetTags(int handle, TagType tags) => throw new NotImplementedException();
}
