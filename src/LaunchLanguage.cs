/*
 * Lets the player pick a client language, asks for consent to anti-cheat data sharing, and stores
 * that consent per Windows user. Select loads the saved language from the current user's registry
 * and shows the picker. It saves the choice unless previewing. Apply passes the code to a child
 * process through an environment variable. ProgramSharingPreference stores the exact notice text
 * that was accepted, under a subkey chosen from the session's user. Remembered then counts consent
 * only while that stored text still matches exactly.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
/// <summary>Remembers the player's language and passes it to the game.</summary>
sealed class LaunchLanguage : Form {
 /// <summary>
 /// Name of the variable Apply sets for the started process; after Normalize its value is always
 /// "th" or "en".
 /// </summary>
 internal const string Variable="SO3D_CLIENT_LANGUAGE";
 const string PreferenceKey=@"Software\SolleDex\AutoUpdate";
 readonly RadioButton thai,english;
 readonly Label note;
 readonly Button start;
 /// <summary>
 /// Read from the English button alone, so any state where English is unchecked reports "th".
 /// </summary>
 internal string Language { get{ return english.Checked?"en":"th"; } }
 /// <summary>
 /// Only the exact string "th" stays Thai; null, "TH", "th " or any other value becomes "en".
 /// </summary>
 internal static string Normalize(string value){ return value=="th"?"th":"en"; }
 /// <summary>
 /// Writes into the start info's environment block, so only the launched process sees the value,
 /// overwriting any existing entry.
 /// </summary>
 internal static void Apply(ProcessStartInfo info,string language){ info.EnvironmentVariables[Variable]=Normalize(language); }
 /// <summary>
 /// A missing key or value reaches Normalize(null) and gives "en"; any exception also falls back to
 /// "en", so first runs and read failures both default to English.
 /// </summary>
 static string ReadPreference(){ try{ using(RegistryKey key=Registry.CurrentUser.OpenSubKey(PreferenceKey)){ return Normalize(key==null?null:key.GetValue("ClientLanguage") as string); } }catch{ return "en"; } }
 /// <summary>
 /// The initial value is normalized, so any unrecognised value selects English; preview only
 /// changes the start button's caption here.
 /// </summary>
 internal LaunchLanguage(string initial,bool preview) {
  Text="SealOnline Reverie";
  ClientSize=new Size(500,306); AutoScaleMode=AutoScaleMode.Dpi; Font=new Font("Segoe UI",11);
  BackColor=Color.FromArgb(246,249,252); ForeColor=Color.FromArgb(30,44,61); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterScreen;
  Controls.Add(new Label{Text="SealOnline Reverie",Font=new Font("Segoe UI",24,FontStyle.Bold),Bounds=new Rectangle(28,20,440,46)});
  Controls.Add(new Label{Text="เลือกเวอร์ชันภาษา / Select language",AutoSize=false,Bounds=new Rectangle(30,79,440,30)});
  thai=new RadioButton{Text="เวอร์ชันภาษาไทย",Bounds=new Rectangle(32,118,185,34)};
  english=new RadioButton{Text="English version (Beta)",Bounds=new Rectangle(230,118,240,34)};
  Controls.Add(thai); Controls.Add(english);
  note=new Label{Bounds=new Rectangle(30,162,440,68),Font=new Font("Segoe UI",9)}; Controls.Add(note);
  // Enter and Esc map to the start and close buttons, whose DialogResult values end ShowDialog
  // with OK or Cancel.
  start=new Button{Bounds=new Rectangle(273,245,197,40),DialogResult=DialogResult.OK,BackColor=Color.FromArgb(28,120,170),ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; Button close=new Button{Text="ปิด / Close",Bounds=new Rectangle(30,245,145,40),DialogResult=DialogResult.Cancel}; Controls.Add(start); Controls.Add(close); AcceptButton=start; CancelButton=close;
  // Recomputes the button caption and note from the current selection; both buttons'
  // CheckedChanged events call it, so one switch runs it twice with the same outcome.
  EventHandler update=delegate {
   start.Text=preview?"ดูตัวอย่าง / Preview":(english.Checked?"Start game":"เริ่มเกม");
   note.Text=english.Checked?"English is still being translated. Some item descriptions, quests and announcements may appear in Thai.":"เลือกภาษาสำหรับหน้าต่างเกมนี้\nข้อความที่ยังไม่มีคำแปลจะใช้ภาษาเดิม";
  };
  thai.CheckedChanged+=update; english.CheckedChanged+=update;
  // Setting Checked to a value it already has raises no event, so the explicit call guarantees the
  // caption and note are filled in.
  english.Checked=Normalize(initial)=="en"; thai.Checked=!english.Checked; update(this,EventArgs.Empty);
 }
 /// <summary>
 /// Returns null when the dialog is closed without OK; otherwise returns "en" or "th", saving it
 /// first outside preview and ignoring any failure to write.
 /// </summary>
 internal static string Select(bool preview){ System.Windows.Forms.Application.EnableVisualStyles(); using(LaunchLanguage form=new LaunchLanguage(ReadPreference(),preview)){ if(form.ShowDialog()!=DialogResult.OK) return null; if(!preview){ try{ using(RegistryKey key=Registry.CurrentUser.CreateSubKey(PreferenceKey)) key.SetValue("ClientLanguage",form.Language,RegistryValueKind.String); }catch{} } return form.Language; } }
}
/// <summary>Asks for the user's explicit anti-cheat HWID permission.</summary>
sealed class ProgramSharingNotice : Form {
 /// <summary>
 /// The same wording follows the first line of ProgramSharingPreference.CurrentNotice, and stored
 /// consent is compared against that constant, not this one.
 /// </summary>
 internal const string Disclosure=
  "Allow GameGuard to send the names of all programs running in your Windows session and hashed identifiers for your system firmware, motherboard, CPU, memory, and system drive to the game server while you play?\r\n\r\n"+
  "The server stores this anti-cheat history by device. "+
  "Yes saves permission for future games on this Windows account. "+
  "You can forget it in Launcher Settings. "+
  "Choose No to exit.";
 internal ProgramSharingNotice(){
  Text="GameGuard"; Font=SystemFonts.MessageBoxFont; AutoScaleMode=AutoScaleMode.Font;
  FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterScreen;
  AutoSize=true; AutoSizeMode=AutoSizeMode.GrowAndShrink;
  TableLayoutPanel layout=new TableLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,RowCount=2,Padding=new Padding(16),Dock=DockStyle.Fill};
  // UseMnemonic off keeps any ampersand literal; a maximum width of 410 with height 0 wraps the
  // text and lets it grow downward.
  Label text=new Label{Text=Disclosure,UseMnemonic=false,AutoSize=true,MaximumSize=new Size(410,0),Margin=new Padding(0,0,0,14)};
  FlowLayoutPanel buttons=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Anchor=AnchorStyles.Right,Margin=Padding.Empty};
  Button yes=new Button{Text="Yes",DialogResult=DialogResult.Yes,AutoSize=true};
  Button no=new Button{Text="No",DialogResult=DialogResult.No,AutoSize=true};
  buttons.Controls.Add(yes); buttons.Controls.Add(no); layout.Controls.Add(text,0,0); layout.Controls.Add(buttons,0,1); Controls.Add(layout);
  // Enter, Esc and initial focus all go to No, so consent needs an explicit click on Yes; closing
  // from the title bar yields Cancel.
  AcceptButton=no; CancelButton=no; ActiveControl=no;
 }
}
/// <summary>Stores the exact disclosure accepted by this player on this device.</summary>
static class ProgramSharingPreference {
 const string PreferenceRoot=@"Software\AlvaTra\GameGuard";
 const string ValueName="AcceptedSharingNotice";
 /// <summary>
 /// This whole string, first line included, is what gets stored, so any edit to it makes earlier
 /// consent stop matching.
 /// </summary>
 const string CurrentNotice="https://203.0.113.10:18443\nAllow GameGuard to send the names of all programs running in your Windows session and hashed identifiers for your system firmware, motherboard, CPU, memory, and system drive to the game server while you play?\r\n\r\nThe server stores this anti-cheat history by device. Yes saves permission for future games on this Windows account. You can forget it in Launcher Settings. Choose No to exit.";
 [System.Runtime.InteropServices.DllImport("wtsapi32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]
 static extern bool WTSQuerySessionInformationW(IntPtr server,int session,int field,out IntPtr data,out int bytes);
 [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
 static extern void WTSFreeMemory(IntPtr data);
 /// <summary>
 /// Throws IOException when the query fails, which callers treat as unremembered or unsaved
 /// consent; the buffer is freed in finally, and under two bytes yields an empty string.
 /// </summary>
 static string SessionField(int session,int field){ IntPtr buffer; int length; if(!WTSQuerySessionInformationW(IntPtr.Zero,session,field,out buffer,out length)) throw new System.IO.IOException("Windows session identity is unavailable"); try{return length>=2?System.Runtime.InteropServices.Marshal.PtrToStringUni(buffer):string.Empty;}finally{WTSFreeMemory(buffer);} }
 /// <summary>
 /// Recomputed on every access: resolves the session's logged-on user to a SID, using the root key
 /// when it equals the process identity and a per-SID subkey under Players otherwise.
 /// </summary>
 static string RegistryPath { get {
  int session; using(System.Diagnostics.Process process=System.Diagnostics.Process.GetCurrentProcess()) session=process.SessionId;
  string userName=SessionField(session,5), domainName=SessionField(session,7); if(string.IsNullOrEmpty(userName)) throw new System.IO.IOException("Windows session user is unavailable");
  // An empty domain falls back to the single-name account form.
  System.Security.Principal.NTAccount account=string.IsNullOrEmpty(domainName)?new System.Security.Principal.NTAccount(userName):new System.Security.Principal.NTAccount(domainName,userName);
  System.Security.Principal.SecurityIdentifier user=(System.Security.Principal.SecurityIdentifier)account.Translate(typeof(System.Security.Principal.SecurityIdentifier));
  using(System.Security.Principal.WindowsIdentity current=System.Security.Principal.WindowsIdentity.GetCurrent())
   return user.Equals(current.User)?PreferenceRoot:PreferenceRoot+@"\Players\"+user.Value;
 } }
 /// <summary>
 /// True only if the value exists and matches CurrentNotice case-sensitively; the listed identity
 /// and access errors give false, and anything else propagates.
 /// </summary>
 internal static bool Remembered(){
  try{ using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistryPath)) return key!=null && string.Equals(key.GetValue(ValueName) as string,CurrentNotice,StringComparison.Ordinal); }
  catch(Exception error){ if(!(error is System.IO.IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException || error is System.Security.Principal.IdentityNotMappedException)) throw; return false; }
 }
 internal static void Remember(){
  // The listed failures are logged by exception type and swallowed, so the caller carries on with
  // nothing saved.
  try{ using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue(ValueName,CurrentNotice,RegistryValueKind.String); }
  catch(Exception error){ if(!(error is System.IO.IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException || error is System.Security.Principal.IdentityNotMappedException)) throw; LauncherDiagnostics.Record("PROGRAM_SHARING_PREFERENCE_NOT_SAVED type="+error.GetType().Name); }
 }
 /// <summary>
 /// Removes only the value and leaves the key in place; a missing value is ignored, but identity or
 /// access errors propagate, since this method has no catch.
 /// </summary>
 internal static void Forget(){ using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistryPath,true)) if(key!=null) key.DeleteValue(ValueName,false); }
}
