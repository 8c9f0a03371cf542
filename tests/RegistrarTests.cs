/*
 * Exercises Registrar's lifecycle: Register maps the native library into the process and Free
 * unmaps it, a missing library surfaces as FileNotFoundException, and Fail, run inside a child
 * example process, kills it and leaves one dump.
 */
using System;
using System.Diagnostics;
using System.IO;
using BreakpadClientSharp;
using Xunit;

// Registrar is static, so its tests sit in one class, which xunit runs in turn.
public class RegistrarTests
{
    static readonly string Library = Path.Combine(AppContext.BaseDirectory, "BreakpadClient.dll");

    /// <summary>
    /// The process's memory map lists each mapped file by full path, so this tells whether the
    /// library is loaded.
    /// </summary>
    static bool Loaded() => File.ReadAllText("/proc/self/maps").Contains(Library);

    static void Register() => Registrar.Register(Path.GetTempPath(), info => { });

    [Fact]
    public void RegisterLoadsFreeUnloadsAndFailNeedsRegister()
    {
        // Fail throws both before any Register and after Free.
        Assert.Throws<InvalidOperationException>(Registrar.Fail);
        Register();
        Assert.True(Loaded());
        Registrar.Free();
        Assert.False(Loaded());
        Assert.Throws<InvalidOperationException>(Registrar.Fail);
        Register();
        Assert.True(Loaded());
        Registrar.Free();
    }

    [Fact]
    public void RegisterWithoutTheLibraryThrowsFileNotFound()
    {
        // Finally restores the file so later tests can load it.
        File.Move(Library, Library + ".away");
        try
        {
            Assert.Throws<FileNotFoundException>(Register);
        }
        finally
        {
            File.Move(Library + ".away", Library);
        }
    }

    [Fact]
    public void FailDiesWithOneDumpWhosePathTheCallbackGets()
    {
        string folder = Directory.CreateTempSubdirectory("dumps-é").FullName;
        string[] arguments = [Path.Combine(AppContext.BaseDirectory, "example.dll"), folder, "fail"];
        using var example = Process.Start(new ProcessStartInfo("dotnet", arguments) { RedirectStandardOutput = true });
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        Assert.Equal(128 + 11, example.ExitCode); // killed by SIGSEGV
        string dump = Assert.Single(Directory.GetFiles(folder));
        // The dump is named after the child's process id, and the callback prints that path.
        Assert.Equal(Path.Combine(folder, example.Id + ".dmp"), dump);
        Assert.Contains(dump, output);
    }
}
