using System;
using System.Windows.Forms;

namespace QualeNex {
  static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception);
      Application.Run(new MainForm());
    }
  }
}
