using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Rockman2NsfEditor
{
  static class Program
  {
    /// <summary>
    /// The executable's folder, ending in a separator, where setting.json and _tmp_.nsf lie.
    /// </summary>
    public static string ExecDirectoryPath
    {
      get
      {
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
      }
    }

    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new Form1());
    }
  }
}
