/*
 * Runs Setup.exe under mono from start to finish. Each test builds a zip from the stub app and
 * serves it from a local HttpListener. It then starts Setup with the source URL, SHA-256 digest
 * and expected size in environment variables, and checks the exit code and what remains in a
 * per-test temp folder. The UI tests find and click Setup's controls with xdotool, and the
 * requests counter shows whether any download was served.
 */
using System; using System.Diagnostics; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Net.Sockets; using System.Security.Cryptography; using System.Threading; using Xunit;
public class SetupTests:IDisposable{
 const string Exe="Renneren Desktop-win32-x64/Renneren Desktop.exe";
 /// <summary>
 /// Both Setup.exe and the stub "Renneren Desktop.exe" are read from the folder the tests run from.
 /// </summary>
 static readonly string Bin=AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// A fresh folder per test instance, so the tests share no files; App is the install folder the
 /// assertions expect under it.
 /// </summary>
 readonly string dir=Path.Combine(Path.GetTempPath(),"renneren-tests-"+Guid.NewGuid().ToString("N")); string Programs=>Path.Combine(dir,"Programs"); string App=>Path.Combine(Programs,"Renneren Desktop");
 HttpListener server; int requests; Process setup,running;
 public SetupTests(){Directory.CreateDirectory(dir);}
 /// <summary>
 /// Kills Setup or the sleeping copy if still alive, closes the server (which ends the serving
 /// thread) and removes the whole temp folder.
 /// </summary>
 public void Dispose(){foreach(var p in new[]{setup,running})if(p!=null&&!p.HasExited)p.Kill(); server?.Close(); Directory.Delete(dir,true);}

 /// <summary>
 /// Every entry holds the same stub exe bytes, so archives differ only by entry names; Archive(Exe)
 /// gives a single entry at the bundle's exe path.
 /// </summary>
 static byte[] Archive(params string[] entries){var app=File.ReadAllBytes(Path.Combine(Bin,"Renneren Desktop.exe"));var m=new MemoryStream();using(var a=new ZipArchive(m,ZipArchiveMode.Create,true))foreach(var e in entries)using(var s=a.CreateEntry(e).Open())s.Write(app,0,app.Length);return m.ToArray();}
 static Action<HttpListenerResponse> Body(byte[] body)=>r=>{r.ContentLength64=body.Length;r.OutputStream.Write(body,0,body.Length);};
 /// <summary>
 /// Lowercase hex with no dashes, 64 characters for SHA-256.
 /// </summary>
 static string Sha(byte[] b){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 // Serves the replies in order, the last one again for every later request.
 string Serve(params Action<HttpListenerResponse>[] replies){var l=new TcpListener(IPAddress.Loopback,0);l.Start();var url="http://127.0.0.1:"+((IPEndPoint)l.LocalEndpoint).Port+"/";l.Stop();server=new HttpListener();server.Prefixes.Add(url);server.Start();
  // The port comes from binding a TcpListener to port 0 and releasing it. Replies are picked by
  // Math.Min(requests, count-1): with two replies, request 0 gets the first and every later one
  // the second.
  new Thread(()=>{try{while(true){var c=server.GetContext();replies[Math.Min(requests,replies.Length-1)](c.Response);Interlocked.Increment(ref requests);c.Response.Close();}}catch(Exception){}}){IsBackground=true}.Start();return url+"app.zip";}
 /// <summary>
 /// Arguments are joined without quoting, and Setup runs in the temp folder.
 /// </summary>
 void Start(string url,string digest,long size,params string[] args){var i=new ProcessStartInfo("mono","\""+Path.Combine(Bin,"Setup.exe")+"\" "+string.Join(" ",args)){UseShellExecute=false,WorkingDirectory=dir};
  // XDG_DATA_HOME is the temp folder, where the tests look for Programs.
  i.EnvironmentVariables["RENNEREN_SOURCE_URL"]=url;i.EnvironmentVariables["RENNEREN_DIGEST"]=digest;i.EnvironmentVariables["RENNEREN_EXPECTED_SIZE"]=size.ToString();i.EnvironmentVariables["XDG_DATA_HOME"]=dir;setup=Process.Start(i);}
 /// <summary>
 /// Waits at most 60 seconds and fails the test instead of hanging.
 /// </summary>
 int Exit(){Assert.True(setup.WaitForExit(60000),"Setup did not exit in time");return setup.ExitCode;}
 // xdotool, with --sync searches waiting until a window of that name shows; Setup's controls carry their text as window names.
 static string Xdo(string args){var p=Process.Start(new ProcessStartInfo("xdotool",args){UseShellExecute=false,RedirectStandardOutput=true});var o=p.StandardOutput.ReadToEndAsync();if(!p.WaitForExit(30000)){p.Kill();Assert.Fail("xdotool "+args+" timed out");}return o.Result.Trim();}
 static void WaitFor(string name)=>Xdo("search --sync --name \""+name+"\"");
 /// <summary>
 /// Clicks 20 pixels into the first visible window whose name matches the button text exactly.
 /// </summary>
 static void Click(string button)=>Xdo("mousemove --window "+Xdo("search --sync --onlyvisible --name \"^"+button+"$\"").Split('\n')[0]+" 20 20 click 1");

 [Fact] public void VerifyOnlyPassesAGoodArchiveAndLeavesNothing(){
  var good=Archive(Exe); Start(Serve(Body(good)),Sha(good),good.Length,"--verify-only");
  Assert.Equal(0,Exit()); Assert.False(Directory.Exists(App)); Assert.Empty(Directory.GetDirectories(Programs,".renneren-setup-*"));
 }

 [Theory,InlineData("redirect"),InlineData("long"),InlineData("short"),InlineData("digest"),InlineData("escape"),InlineData("no app")]
 public void VerifyOnlyRefuses(string fault){
  // "escape" adds an entry named "../x", and "no app" leaves out the exe.
  var archive=fault=="escape"?Archive(Exe,"../x"):fault=="no app"?Archive("Renneren Desktop-win32-x64/readme.txt"):Archive(Exe);
  // "long" appends one byte and "short" drops the last one, while the expected size stays
  // archive.Length.
  var body=fault=="long"?archive.Concat(new byte[1]).ToArray():fault=="short"?archive.Take(archive.Length-1).ToArray():archive;
  // "redirect" answers the first request with 301 to good.zip, then serves the real archive.
  var url=fault=="redirect"?Serve(r=>{r.StatusCode=301;r.RedirectLocation=server.Prefixes.First()+"good.zip";},Body(archive)):Serve(Body(body));
  Start(url,Sha(fault=="digest"?new byte[1]:archive),archive.Length,"--verify-only");
  Assert.Equal(1,Exit()); Assert.False(Directory.Exists(App)); Assert.Empty(Directory.GetDirectories(Programs,".renneren-setup-*"));
  // Refused before anything is unpacked, and no "x" is written outside the unpack folder.
  Assert.DoesNotContain(Directory.GetFiles(dir,"*",SearchOption.AllDirectories),f=>f.EndsWith(".exe")||Path.GetFileName(f)=="x");
 }

 [Fact] public void InstallRetriesThenSwapsInTheNewBundle(){
  Directory.CreateDirectory(App); File.WriteAllText(Path.Combine(App,"old.txt"),"old");
  // The first reply is the first 100 bytes, which are short of the expected size, so only the
  // second attempt can succeed.
  var good=Archive(Exe); Start(Serve(Body(good.Take(100).ToArray()),Body(good)),Sha(good),good.Length);
  Click("Download and install"); WaitFor("^Try again$"); Assert.False(setup.HasExited); Assert.Equal(new[]{"old.txt"},Directory.GetFiles(App).Select(Path.GetFileName)); Assert.Empty(Directory.GetDirectories(Programs,".renneren-setup-*"));
  Click("Try again"); Assert.Equal(0,Exit());
  var exe=Path.Combine(App,"Renneren Desktop.exe"); Assert.True(File.Exists(exe)); Assert.False(File.Exists(Path.Combine(App,"old.txt")));
  // The old contents move into exactly one backup folder.
  Assert.True(File.Exists(Path.Combine(Directory.GetDirectories(Programs,"Renneren Desktop.backup-*").Single(),"old.txt")));
  Assert.Equal(new[]{exe,App},File.ReadAllLines(Path.Combine(dir,"Renneren Desktop.lnk")));
  // Polls up to 30 seconds for the stub app's log line.
  var log=Path.Combine(dir,"Renneren Desktop.log"); for(int i=0;i<300&&!File.Exists(log);i++)Thread.Sleep(100); Assert.Equal("opened "+exe,File.ReadAllText(log).Trim());
  Assert.Empty(Directory.GetDirectories(Programs,".renneren-setup-*"));
 }

 [Fact] public void ARunningCopyInTheInstallFolderBlocksTheSwap(){
  // A copy of /bin/sleep, under the app's name in the install folder, keeps running for 120
  // seconds.
  Directory.CreateDirectory(App); var copy=Path.Combine(App,"Renneren Desktop"); File.Copy("/bin/sleep",copy); running=Process.Start(new ProcessStartInfo(copy,"120"){UseShellExecute=false});
  var good=Archive(Exe); Start(Serve(Body(good)),Sha(good),good.Length);
  // Nothing was downloaded, and the folder still holds only the running copy.
  Click("Download and install"); WaitFor("^Close Renneren"); Assert.Equal(0,requests); Assert.Equal(new[]{copy},Directory.GetFileSystemEntries(App));
 }

 [Fact] public void PreviewButtonDoesNothing(){
  var good=Archive(Exe); Start(Serve(Body(good)),Sha(good),good.Length,"--preview");
  // With --preview, three seconds after the click no request has been served and Setup is still
  // open.
  Click("Download and install"); Thread.Sleep(3000); Assert.Equal(0,requests); Assert.False(setup.HasExited);
 }
}
