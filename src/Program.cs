using System;
using System.Windows.Forms;

namespace QualeNex {
  static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // An exception in a handler is printed and the program goes on (as the missing user32 call
      // in SetCue does under Mono); without this Mono closes the main window.
      Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception);
      Application.Run(new MainForm());
    }
  }
}
