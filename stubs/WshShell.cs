// Stand-in for Windows Script Host's WScript.Shell: Save writes the shortcut's target and working folder to its path as plain text.
using System.IO; using System.Runtime.InteropServices;
[ProgId("WScript.Shell")] public class WshShell{
 public WshShortcut CreateShortcut(string path)=>new WshShortcut(path);
}
public class WshShortcut{
 readonly string path; public string TargetPath{get;set;} public string WorkingDirectory{get;set;}
 public WshShortcut(string path){this.path=path;}
 public void Save()=>File.WriteAllLines(path,new[]{TargetPath,WorkingDirectory});
}
