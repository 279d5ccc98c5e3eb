/*
 * Tests the export end to end. Each test copies the built program into a fresh temp directory,
 * rewrites its config with the test's settings and runs it with dotnet. It then checks the exit
 * code, the captured standard output, the files uploaded under the FTP root and the local export
 * and archive folders. Every test instance has its own temp directory, and FtpDir mirrors that
 * directory's name under FtpRoot. Only the tests that expect an upload to succeed create FtpDir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Runs the built program as its users do, against the servers that stubs/start runs.
public class ExportTests
{
    const string FtpRoot = "/tmp/exportinstacart-ftp";
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    string Export => Path.Combine( _dir, "export" );
    /// <summary>
    /// The program is given '/' plus this same name as its remote directory, and the tests read
    /// uploads from here.
    /// </summary>
    string FtpDir => Path.Combine( FtpRoot, Path.GetFileName( _dir ) );

    (int Code, string Log) Run( params (string Key, string Value)[] settings ) {
        var app = Path.Combine( _dir, "app" );
        // Copying the whole build output gives each run its own config file to rewrite, so the
        // build's copy is left unchanged.
        foreach( var file in Directory.GetFiles( AppContext.BaseDirectory, "*", SearchOption.AllDirectories ) ) {
            var target = Path.Combine( app, Path.GetRelativePath( AppContext.BaseDirectory, file ) );
            Directory.CreateDirectory( Path.GetDirectoryName( target ) );
            File.Copy( file, target, true );
        }
        var configPath = Path.Combine( app, "ExportInstacart.dll.config" );
        var config = XDocument.Load( configPath );
        // These three keys are set on every run, and the test's own settings are applied after
        // them. Single throws if a key is not already in the config, so only existing keys can be
        // changed.
        var all = new[] { ( "ExportDir", Export ), ( "ArchiveDir", Path.Combine( _dir, "archive" ) ), ( "FtpDir", "/" + Path.GetFileName( _dir ) ) };
        foreach( var (key, value) in all.Concat( settings ) )
            config.Descendants( "add" ).Single( e => (string)e.Attribute( "key" ) == key ).SetAttributeValue( "value", value );
        config.Save( configPath );
        var process = Process.Start( new ProcessStartInfo( "dotnet", "ExportInstacart.dll" ) { WorkingDirectory = app, RedirectStandardOutput = true } );
        // Reading all output before waiting matters, because waiting first could hang once the
        // output pipe fills.
        var log = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, log);
    }

    [Fact]
    public void ExportsEachStoreAndUploadsIt() {
        Directory.CreateDirectory( FtpDir );
        var (code, log) = Run();
        Assert.Equal( 0, code );
        var files = Directory.GetFiles( FtpDir ).OrderBy( f => f ).ToArray();
        // Substring(0, 22) keeps 'Instacart_Price_' plus the six-digit store number, for example
        // 'Instacart_Price_000001', and drops whatever follows.
        Assert.Equal( new[] { "Instacart_Price_000001", "Instacart_Price_000002" }, files.Select( f => Path.GetFileName( f ).Substring( 0, 22 ) ) );
        // A copy of each uploaded file must be archived under a year folder and a month folder,
        // and the export folder must end up empty.
        var month = Path.Combine( _dir, "archive", $"{DateTime.Today:yyyy}", $"{DateTime.Today:MM-MMM}" );
        Assert.Equal( files.Select( Path.GetFileName ), Directory.GetFiles( month ).Select( Path.GetFileName ).OrderBy( f => f ) );
        Assert.Empty( Directory.GetFiles( Export ) );

        var rows = File.ReadAllLines( files[ 0 ] );
        Assert.StartsWith( "StoreNmbr\tUpc\tBrand\tDescription", rows[ 0 ] );
        // Finds store 1's row by its UPC and returns null when the row is absent, so the two UPCs
        // checked with Assert.Null must not be exported.
        string Row( string upc ) => rows.SingleOrDefault( r => r.StartsWith( "1\t" + upc ) );
        Assert.Contains( "\tPlain Beans\t16.000\tOZ\t1\t1\t0\t2.25\t1\t3.00\t0.00\t10\tCanned\t1\tGrocery\teach\t\t", Row( "0001111111111" ) );
        Assert.Contains( "\t3.35\t2\t", Row( "0002222222222" ) );
        Assert.Contains( "\t1\t5.49\t1\t3.00\t0.00\t20\tProduce\t2\tFresh\tlb\t", Row( "0003333333333" ) );
        // The last two columns of this row must be yesterday and the day a week after it, both in
        // MM/dd/yyyy.
        var start = DateTime.Today.AddDays( -1 );
        Assert.EndsWith( $"\t5.55\t1\t3.00\t0.00\t10\tCanned\t1\tGrocery\teach\t3.350\t{start:MM/dd/yyyy}\t{start.AddDays( 7 ):MM/dd/yyyy}", Row( "0004444444444" ) );
        Assert.Null( Row( "0005555555555" ) );
        Assert.Null( Row( "0006666666666" ) );
        Assert.Contains( "\t6.65\t", Row( "0007777777777" ) );
        Assert.Contains( "\t1.15\t1\t3.00\t0.05\t", Row( "0008888888888" ) );
        Assert.Contains( "upload successful", log );
    }

    [Fact]
    public void ExportsOnlyTheStoresSetAtTheirStoredPricesRounded() {
        Directory.CreateDirectory( FtpDir );
        // A blank PercentIncreasePercent turns the increase off, and the log must say so.
        var (code, log) = Run( ( "Stores", "2" ), ( "PercentIncreasePercent", "" ) );
        Assert.Equal( 0, code );
        var file = Assert.Single( Directory.GetFiles( FtpDir ) );
        Assert.Contains( "Instacart_Price_000002_", file );
        var rows = File.ReadAllLines( file );
        Assert.Contains( rows, r => r.StartsWith( "2\t0001111111111\t" ) && r.Contains( "\t2.05\t1\t" ) );
        Assert.Contains( rows, r => r.StartsWith( "2\t0002222222222\t" ) && r.Contains( "\t3.05\t2\t" ) );
        Assert.Contains( "prices will not be increased", log );
    }

    [Fact]
    public void KeepsTheFileWhenTheUploadFailsAndStopsWhenTheLoginFails() {
        // FtpDir is not created here, so the upload fails. The run still exits 0 and keeps the
        // file in the export folder.
        var (code, log) = Run( ( "Stores", "1" ) );
        Assert.Equal( 0, code );
        Assert.Contains( "error uploading", log );
        Assert.Single( Directory.GetFiles( Export ) );

        (code, log) = Run( ( "Stores", "2" ), ( "FtpPass", "wrong" ) );
        Assert.Equal( 255, code );
        Assert.Contains( "(530)", log );
    }

    [Fact]
    public void UploadsBySftpOnlyToTheHostWithTheSetKey() {
        Directory.CreateDirectory( FtpDir );
        // The first run is expected to be refused at connect with nothing uploaded. The second
        // reads the server's fingerprint file and must succeed.
        var (code, log) = Run( ( "Stores", "2" ), ( "FtpProtocol", "Sftp" ), ( "FtpHost", "127.0.0.1:2222" ),
            ( "FtpHostKeyFingerprint", "ssh-ed25519 255 AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA" ) );
        Assert.Equal( 255, code );
        Assert.Contains( "Host key could not be verified", log );
        Assert.Empty( Directory.GetFiles( FtpDir ) );

        (code, log) = Run( ( "Stores", "1" ), ( "FtpProtocol", "Sftp" ), ( "FtpHost", "127.0.0.1:2222" ),
            ( "FtpHostKeyFingerprint", File.ReadAllText( "/tmp/exportinstacart-sftp-hostkey" ) ) );
        Assert.Equal( 0, code );
        Assert.Contains( "upload successful", log );
        Assert.Single( Directory.GetFiles( FtpDir ) );
    }

    [Fact]
    public void RefusesToStart() {
        // Each run here must stop with 255: first with a blank FtpHost, then with an install type
        // other than SS or HQ, then while the mutex is held.
        var (code, log) = Run( ( "FtpHost", "" ) );
        Assert.Equal( 255, code );
        Assert.Contains( "'FtpHost' not set in ExportInstacart.dll.config", log );

        (code, log) = Run( ( "InstallType", "LSO" ) );
        Assert.Equal( 255, code );
        Assert.Contains( "ExportInstacart only works for InstallType 'SS' or 'HQ'", log );

        // Taking the mutex named after the assembly, with initiallyOwned true, makes the program's
        // zero-timeout wait fail.
        using( var mutex = new Mutex( true, @"Global\ExportInstacart" ) ) {
            (code, log) = Run();
            Assert.Equal( 255, code );
            Assert.Contains( "another instance of ExportInstacart is running", log );
        }
    }
}
