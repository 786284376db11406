/*
 * Runs the built filter through dotnet in a per-instance temp tree and compares its stdout, stderr
 * and exit code as one tuple. The root folder holds devices.tsv and sometimes UpdateTools.ini,
 * while root/app holds the filter and FwUpdateCmd_Intel.exe. Environment variables give the device
 * list path and the exit code to use.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test runs the built program from a fresh app/ folder beside the stand-in tool.
public class FwUpdateCmdFilterTests
{
    /// <summary>
    /// A header plus three tab-separated rows with LF endings; EnumWithoutIniIsUnchanged expects
    /// exactly these bytes back.
    /// </summary>
    const string Devices = "Path\tVID\tPID\nhid0\t8087\t0AC2\nhid1\t046D\tC52B\nhid2\t0AAA\t0001\n";
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    string App => Path.Combine(root, "app");

    public FwUpdateCmdFilterTests()
    {
        Directory.CreateDirectory(App);
        foreach (string f in new[] { "FwUpdateCmdFilter.dll", "FwUpdateCmdFilter.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(App, f));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/FwUpdateCmd_Intel.exe"), Path.Combine(App, "FwUpdateCmd_Intel.exe"));
        File.WriteAllText(Path.Combine(root, "devices.tsv"), Devices);
    }

    (string Out, string Err, int Code) Run(string exit, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
        psi.ArgumentList.Add(Path.Combine(App, "FwUpdateCmdFilter.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["FWUPDATECMD_DEVICES"] = Path.Combine(root, "devices.tsv");
        psi.Environment["FWUPDATECMD_EXIT"] = exit;
        using Process p = Process.Start(psi);
        // Stderr is read asynchronously while stdout is read to the end, so neither full pipe can
        // block the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (output, err.Result, p.ExitCode);
    }

    [Fact]
    public void PassesArgumentsVerbatimAndRelaysOutputAndExitCode()
    {
        Assert.Equal(("[Flash]\n[C:\\fw dir\\hid.bin]\n[]\n[x\"y]\n", "failed with exit code 3\n", 3), Run("3", "Flash", "C:\\fw dir\\hid.bin", "", "x\"y"));
    }

    [Fact]
    public void EnumKeepsOnlyPairsFromParentIni()
    {
        File.WriteAllText(Path.Combine(root, "UpdateTools.ini"), "VID_1=0x8087\nPID_1=0x0ac2\nVID_2=046D\nPID_2=C52B\nVID_3=0AAA\n");
        // VID/PID pairs match by index, ignoring case and a 0x prefix; VID_3 has no PID_3, so hid2
        // is dropped, as is the header, and rows come back with CRLF.
        Assert.Equal(("hid0\t8087\t0AC2\r\nhid1\t046D\tC52B\r\n", "", 0), Run("0", "enumupdatabledevices"));
    }

    [Fact]
    public void EnumWithoutIniIsUnchanged()
    {
        Assert.Equal((Devices, "", 0), Run("0", "EnumUpdatableDevices"));
    }

    [Fact]
    public void EnumUsesNearestIniAndKeepsNothingWhenNoneMatch()
    {
        File.WriteAllText(Path.Combine(root, "UpdateTools.ini"), "VID_1=8087\nPID_1=0AC2\n");
        File.WriteAllText(Path.Combine(App, "UpdateTools.ini"), "VID_1=FFFF\nPID_1=FFFF\n");
        // The ini in app wins over the root one, and its FFFF pair matches no device, so even the
        // header is gone.
        Assert.Equal(("", "", 0), Run("0", "EnumUpdatableDevices"));
    }

    [Fact]
    public void MissingToolIsReported()
    {
        File.Delete(Path.Combine(App, "FwUpdateCmd_Intel.exe"));
        Assert.Equal(("", "Error: FwUpdateCmd_Intel.exe not found in " + App + "/\n", 1), Run("0", "Flash"));
    }
}
