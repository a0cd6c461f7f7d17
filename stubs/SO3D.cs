// Stand-in for the game client SO3D.exe, built beside AutoUpdate.exe off Windows: one 1280x720 window
// whose title and label show the SO3D_CLIENT_LANGUAGE the launcher handed over. Closing it exits with 0.
using System;
using System.Drawing;
using System.Windows.Forms;
static class SO3D {
 [STAThread]
 static int Main(){
  string language="SO3D_CLIENT_LANGUAGE="+Environment.GetEnvironmentVariable("SO3D_CLIENT_LANGUAGE");
  Form window=new Form{Text=language,ClientSize=new Size(1280,720)};
  window.Controls.Add(new Label{Text=language,AutoSize=true,Location=new Point(24,24),Font=new Font(FontFamily.GenericSansSerif,24)});
  Application.Run(window); return 0;
 }
}
