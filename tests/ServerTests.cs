/*
 * Launches the compiled server under mono on a free loopback port and drives it through a remoting
 * proxy. ServerFixture starts the process, collects its stdout lines under a lock, and waits for
 * the listening line before creating the proxy. WaitForLine polls those collected lines, and
 * Dispose ends the server by closing its stdin. All ServerTests share one fixture instance, so
 * each test uses its own file name inside the common Upload folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RemotableObjects;
using Xunit;

// Starts the built Server.exe under mono, as a user would, and calls it as a remoting client.
public class ServerFixture : IDisposable
{
    public readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    public readonly MyRemotableObject Remote;
    readonly Process server;
    readonly List<string> output = new List<string>();

    public ServerFixture()
    {
        // Binding to port 0 makes the OS pick a free port, which is read and then released for the
        // server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string upload = Path.Combine(Dir, "Upload");
        // Removing Upload first means files from an earlier run cannot change the lengths asserted
        // below.
        if (Directory.Exists(upload)) Directory.Delete(upload, true);
        server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Server.exe") + "\" " + port)
        {
            WorkingDirectory = Dir, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true
        });
        // Output lines arrive on another thread, so both this handler and WaitForLine lock the
        // list.
        server.OutputDataReceived += (s, e) => { lock (output) output.Add(e.Data); };
        server.BeginOutputReadLine();
        WaitForLine("Listening on port " + port);
        // GetObject only builds a proxy; the first remote call opens the connection.
        Remote = (MyRemotableObject)Activator.GetObject(typeof(MyRemotableObject), "tcp://localhost:" + port + "/RemotableObject");
    }

    public void WaitForLine(string line)
    {
        // 100 checks 100 ms apart give the server about ten seconds.
        for (int i = 0; i < 100; i++)
        {
            lock (output) if (output.Contains(line)) return;
            Thread.Sleep(100);
        }
        throw new TimeoutException("server did not print: " + line);
    }

    public void Dispose()
    {
        // Closing stdin ends the server's Console.ReadLine so Main returns; if it has not exited
        // after 5 s it is killed.
        server.StandardInput.Close();
        if (!server.WaitForExit(5000)) server.Kill();
    }
}

/// <summary>
/// IClassFixture gives all tests in this class one server, so state in Upload is shared between
/// them.
/// </summary>
public class ServerTests : IClassFixture<ServerFixture>
{
    readonly ServerFixture fixture;
    readonly MyRemotableObject remote;

    public ServerTests(ServerFixture fixture)
    {
        this.fixture = fixture;
        remote = fixture.Remote;
    }

    [Fact]
    public void MessageIsShownByTheServer()
    {
        remote.SetMessage("hello from a client");
        fixture.WaitForLine("hello from a client");
    }

    [Fact]
    public void ConnectionStringsAreBuiltFromSysXml()
    {
        const string expected = "Provider=SQLOLEDB.1;Password=secret;Persist Security Info=True;User ID=backend;Initial Catalog=BackEnd;Data Source=localhost";
        Assert.Equal(expected, remote.GetConnectionString());
        Assert.Equal(expected, remote.GetConnectionStringRPT());
    }

    [Fact]
    public void SaveAppendsPiecesAndSizeIsTheirSum()
    {
        Assert.True(remote.Save("size.bin", new byte[] { 1, 2, 3 }));
        Assert.True(remote.Save("size.bin", new byte[] { 4, 5 }));
        // Two appends of 3 and 2 bytes give 5; an unknown name reports 0.
        Assert.Equal(5, remote.GetFileLenth("size.bin"));
        Assert.Equal(0, remote.GetFileLenth("missing.bin"));
        // names that lead out of Upload are refused
        Assert.False(remote.Save("..\\size.bin", new byte[] { 1 }));
        Assert.False(File.Exists(Path.Combine(fixture.Dir, "size.bin")));
        Assert.Equal(0, remote.GetFileLenth("..\\Sys.XML"));
    }

    [Fact]
    public void DownloadFromSuccessiveOffsetsGivesTheFileBack()
    {
        byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        Assert.True(remote.Save("down.bin", data));
        var read = new List<byte>();
        int length;
        byte[] piece;
        // The next offset is the count read so far; only the first length bytes of each piece are
        // kept, and null marks the end.
        while ((piece = remote.ReadFileBtyes("down.bin", read.Count, out length)) != null)
            read.AddRange(piece.Take(length));
        Assert.Equal(data, read.ToArray());
        Assert.Null(remote.ReadFileBtyes("missing.bin", 0, out length));
        Assert.Null(remote.ReadFileBtyes("..\\Sys.XML", 0, out length));
    }

    [Fact]
    public void DeleteFileRemovesIt()
    {
        Assert.True(remote.Save("delete.bin", new byte[] { 1 }));
        Assert.True(remote.DeleteFile("delete.bin"));
        Assert.Equal(0, remote.GetFileLenth("delete.bin"));
        File.WriteAllText(Path.Combine(fixture.Dir, "keep.txt"), "kept");
        Assert.False(remote.DeleteFile("..\\keep.txt"));
        Assert.True(File.Exists(Path.Combine(fixture.Dir, "keep.txt")));
    }

    [Fact]
    public void DeletefolderRemovesTheUploadFolder()
    {
        Assert.True(remote.Save("clear.bin", new byte[] { 1 }));
        Assert.True(remote.Deletefolder());
        Assert.False(Directory.Exists(Path.Combine(fixture.Dir, "Upload")));
    }

    [Fact]
    public void FailedSaveReturnsFalseAndDropsTheFile()
    {
        Assert.True(remote.Save("failed.bin", new byte[] { 1, 2 }));
        // The failed save must also remove the 2 bytes already stored.
        Assert.False(remote.Save("failed.bin", null));
        Assert.Equal(0, remote.GetFileLenth("failed.bin"));
    }
}
