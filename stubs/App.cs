// Stand-in for the installed Renneren desktop app: opening it appends a line to "Renneren Desktop.log" in its working folder.
using System; using System.IO;
class App{
 static void Main()=>File.AppendAllText("Renneren Desktop.log","opened "+typeof(App).Assembly.Location+Environment.NewLine);
}
