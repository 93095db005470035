/*
 * Downloads an application archive, checks its size and SHA-256 digest, extracts it and installs
 * it under the user's local Programs folder, with progress shown in a small window. The
 * constructor builds the controls and wires the events; the Shown handler or the button then calls
 * Install, which does the work on a pool thread and reports through Update. The working flag keeps
 * the window open during a run, and installed turns the button into a close action. With
 * --verify-only the window stays hidden and only download, checks and extraction run, with the
 * outcome given by the exit code.
 */
using System; using System.Drawing; using System.IO; using System.IO.Compression; using System.Net; using System.Security.Cryptography; using System.Threading.Tasks; using System.Windows.Forms;
class Setup:Form{
 /// <summary>
 /// Each value can be overridden by an environment variable; the default is used only when the
 /// variable is unset.
 /// </summary>
 static readonly string SourceUrl=Environment.GetEnvironmentVariable("RENNEREN_SOURCE_URL")??"https://downloads.example/desktop/57962258f6e915d202871f0f2d87bf7c8be051e60439f9d5fe70d8aae7ee9922.zip", Digest=Environment.GetEnvironmentVariable("RENNEREN_DIGEST")??"57962258f6e915d202871f0f2d87bf7c8be051e60439f9d5fe70d8aae7ee9922";
 /// <summary>
 /// The download must be exactly this many bytes. Reading fails as soon as the count goes over it,
 /// and a shorter stream fails after the loop.
 /// </summary>
 static readonly long ExpectedSize=long.Parse(Environment.GetEnvironmentVariable("RENNEREN_EXPECTED_SIZE")??"294783970");
 [System.Runtime.InteropServices.DllImport("dwmapi.dll")]private static extern int DwmSetWindowAttribute(IntPtr hwnd,int attr,ref int value,int size);
 /// <summary>
 /// verifyOnly and preview are fixed at construction. working and installed are set only by Install
 /// and read by the event handlers.
 /// </summary>
 Label status; Panel track,fill; Button install; bool working,installed; readonly bool verifyOnly,preview; readonly Color accent=Color.FromArgb(255,100,112);
 [STAThread] static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Setup());}
 Setup(){
  Text="Renneren Setup"; Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); ClientSize=new Size(508,302); Font=new Font("Segoe UI",10); BackColor=Color.FromArgb(24,18,22); ForeColor=Color.FromArgb(242,235,237); FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
  var title=new Label{Text="RENNEREN",Font=new Font("Segoe UI",11,FontStyle.Bold),ForeColor=accent,Left=32,Top=25,Width=400,Height=27};
  var hero=new Label{Text="Make yourself at home.",Font=new Font("Segoe UI",21,FontStyle.Bold),Left=29,Top=58,Width=447,Height=43};
  status=new Label{Text="A private workspace for your ideas and projects.\nDownload Renneren to get started.",Left=32,Top=108,Width=444,Height=58,ForeColor=Color.FromArgb(185,180,184)};
  track=new Panel{Left=32,Top=187,Width=444,Height=5,BackColor=Color.FromArgb(53,44,49)}; fill=new Panel{Left=0,Top=0,Width=0,Height=5,BackColor=accent}; track.Controls.Add(fill);
  install=new Button{Text="Download and install",Left=32,Top=222,Width=444,Height=44,FlatStyle=FlatStyle.Flat,BackColor=accent,ForeColor=Color.FromArgb(28,18,22)}; install.FlatAppearance.BorderSize=0; install.Font=new Font("Segoe UI",10,FontStyle.Bold); install.Cursor=Cursors.Hand;
  Controls.AddRange(new Control[]{title,hero,status,track,install});
  verifyOnly=Array.IndexOf(Environment.GetCommandLineArgs(),"--verify-only")>=0; preview=Array.IndexOf(Environment.GetCommandLineArgs(),"--preview")>=0;
  // With verifyOnly the window hides as soon as it is shown, runs Install without input and
  // closes. The window-attribute call is best-effort and any failure is ignored. With --preview
  // the button never starts an install.
  Shown+=async(s,e)=>{try{int m=1;DwmSetWindowAttribute(Handle,20,ref m,4);}catch{} if(verifyOnly){Hide();await Install();Close();}}; install.Click+=async(s,e)=>{if(installed){Close();return;}if(!preview)await Install();}; FormClosing+=(s,e)=>{if(working)e.Cancel=true;};
 }
 /// <summary>
 /// Callable from any thread, because BeginInvoke moves the work to the UI thread. The percentage
 /// is clamped to 0..100 before scaling: for 42 on the 444-pixel track, the bar becomes 444*42/100
 /// = 186 pixels wide.
 /// </summary>
 void Update(string message,int value)=>BeginInvoke((Action)(()=>{status.Text=message;fill.Width=track.Width*Math.Max(0,Math.Min(100,value))/100;}));
 /// <summary>
 /// After the await, the status and button are set back on the UI thread. Any exception from the
 /// worker shows its message and sets exit code 1.
 /// </summary>
 async Task Install(){working=true;install.Enabled=false;try{await Task.Run(()=>{
  var baseDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs"); var app=Path.Combine(baseDir,"Renneren Desktop");
  // A process with this name whose executable lies inside the app folder stops the install. So
  // does one whose module path cannot be read.
  if(!verifyOnly&&Directory.Exists(app))foreach(var p in System.Diagnostics.Process.GetProcessesByName("Renneren Desktop")){try{if(p.MainModule.FileName.StartsWith(app+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Close Renneren, then try again. Your account and settings will be kept.");}catch(System.ComponentModel.Win32Exception){throw new InvalidOperationException("Close Renneren before installing this update.");}}
  // The staging folder gets a random name under the same parent as the app folder, so the final
  // Directory.Move stays on one volume.
  Directory.CreateDirectory(baseDir); var staging=Path.Combine(baseDir,".renneren-setup-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);var zip=Path.Combine(staging,"app.zip");try{
  // Redirects are not followed, so any reply other than 200 fails. Progress maps bytes to 0..85:
  // half of 294783970 bytes gives 147391985*85/294783970 = 42.
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; var request=(HttpWebRequest)HttpWebRequest.Create(SourceUrl);request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=30000;var response=(HttpWebResponse)request.GetResponse();try{if(response.StatusCode!=HttpStatusCode.OK) throw new Exception("Download unavailable. Please try again later.");using(var stream=response.GetResponseStream())using(var file=File.Create(zip)){var buffer=new byte[65536];long total=0;int n;while((n=stream.Read(buffer,0,buffer.Length))>0){total+=n;if(total>ExpectedSize)throw new Exception("Unexpected download size.");file.Write(buffer,0,n);Update("Downloading Renneren…",(int)(total*85/ExpectedSize));} if(total!=ExpectedSize)throw new Exception("Download was incomplete. Please retry.");}}finally{if(response!=null)response.Close();}
  Update("Verifying download…",90);
  // The hash is written as lowercase hex with no separators, so Digest only matches in that form.
  using(var sha=SHA256.Create()) using(var file=File.OpenRead(zip)) if(BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant()!=Digest) throw new Exception("Download verification failed. Nothing was installed.");
  // Nothing is extracted until every entry passes two checks: the declared lengths must sum to at
  // most 2 GiB, and each resolved path must lie strictly inside the unpack folder.
  var unpack=Path.Combine(staging,"unpack"); Directory.CreateDirectory(unpack); using(var archive=System.IO.Compression.ZipFile.OpenRead(zip)){long total=0;foreach(var entry in archive.Entries){total+=entry.Length;if(total>2147483648L)throw new Exception("App archive exceeds the extraction limit.");var target=Path.GetFullPath(Path.Combine(unpack,entry.FullName));if(!target.StartsWith(unpack+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Invalid archive path.");}} ZipFile.ExtractToDirectory(zip,unpack);
  var bundle=Path.Combine(unpack,"Renneren Desktop-win32-x64"); var exe=Path.Combine(bundle,"Renneren Desktop.exe"); if(!File.Exists(exe))throw new Exception("The download does not contain Renneren.");
  if(verifyOnly){Directory.Delete(staging,true);return;}
  // The existing install is renamed aside first. If moving the new bundle in fails, it is moved
  // back, and on success the renamed copy stays where it is.
  var backup=app+".backup-"+Guid.NewGuid().ToString("N"); var hadApp=Directory.Exists(app); if(hadApp)Directory.Move(app,backup); try{Directory.Move(bundle,app);}catch{if(hadApp)Directory.Move(backup,app);throw;}
  Update("Renneren is ready. Opening…",100);
  // The Start menu shortcut is made through WScript.Shell using late-bound reflection calls. The
  // catch removes staging on any failure before rethrowing.
  var shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"); var lnk=shell.GetType().InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Renneren Desktop.lnk")}); var lnkType=lnk.GetType(); lnkType.InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,lnk,new object[]{Path.Combine(app,"Renneren Desktop.exe")}); lnkType.InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.SetProperty,null,lnk,new object[]{app}); lnkType.InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,lnk,null); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName=Path.Combine(app,"Renneren Desktop.exe"),UseShellExecute=true}); Directory.Delete(staging,true);}catch{Directory.Delete(staging,true);throw;}
 });status.Text="Renneren is installed and ready. Your workspace is opening.";fill.Width=track.Width;installed=true;Environment.ExitCode=0;}catch(Exception e){Environment.ExitCode=1;status.Text=e.Message;install.Text="Try again";install.Enabled=true;}finally{working=false;} if(installed&&!verifyOnly)Close();}
}
