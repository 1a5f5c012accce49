// Stand-in for the Godot engine: user:// files, the printing and file manager calls, and the
// input actions and events that the scripts read.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public static class ProjectSettings
{
    /// <summary>What user:// stands for; like Godot's folder for this project, and settable for tests.</summary>
    public static string UserDataDir { get; set; } = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "PlanetGenerator");

    public static string GlobalizePath(string path)
    {
        if (!path.StartsWith("user://")) return path;
        Directory.CreateDirectory(UserDataDir);
        return Path.Combine(UserDataDir, path["user://".Length..]);
    }
}

public class FileAccess
{
    public enum ModeFlags { Read = 1, Write = 2 }

    private readonly FileStream _stream;
    private FileAccess(FileStream stream) => _stream = stream;

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    public static FileAccess Open(string path, ModeFlags flags) =>
        new(new FileStream(ProjectSettings.GlobalizePath(path), flags == ModeFlags.Write ? FileMode.Create : FileMode.Open));

    public uint Get32()
    {
        Span<byte> bytes = stackalloc byte[4];
        _stream.ReadExactly(bytes);
        return BinaryPrimitives.ReadUInt32LittleEndian(bytes);
    }

    public void Store32(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        _stream.Write(bytes);
    }

    public void Close() => _stream.Dispose();
}

public static class OS
{
    /// <summary>No file manager here: prints the folder it would open.</summary>
    public static Error ShellShowInFileManager(string fileOrDirPath)
    {
        Console.WriteLine($"Opening in the file manager: {fileOrDirPath}");
        return Error.Ok;
    }
}

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
}

public static class Input
{
    private static readonly HashSet<string> Pressed = new(), JustPressed = new();

    public static void ActionPress(string action)
    {
        if (Pressed.Add(action)) JustPressed.Add(action);
    }

    public static void ActionRelease(string action) => Pressed.Remove(action);

    /// <summary>True in the first frame after the action was pressed.</summary>
    public static bool IsActionJustPressed(string action) => JustPressed.Contains(action);

    /// <summary>The engine's part at the end of each frame.</summary>
    public static void EndFrame() => JustPressed.Clear();
}

public class InputEvent { }

public class InputEventMouseButton : InputEvent
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEvent
{
    public Vector2 ScreenRelative { get; set; }
}
