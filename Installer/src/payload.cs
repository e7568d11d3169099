/*
 * Installs, checks and removes a per-user desktop app from one executable that carries the app as
 * an embedded zip resource. Main picks the action from the command-line arguments: console actions
 * (print the agreement or version, install with explicit consent, verify, test extraction), an
 * uninstall flow, or a WinForms setup window. Install extracts into a sibling staging folder,
 * swaps it into place, then writes shortcuts and an uninstall entry under HKCU. A marker file
 * stamps every folder this code owns, and registry lookups and all deletions require that marker.
 */
using System; using System.IO; using System.IO.Compression; using System.Linq; using System.Drawing; using System.Reflection; using System.Diagnostics; using System.Windows.Forms; using System.Runtime.InteropServices; using Microsoft.Win32;
/// <summary>
/// Version feeds the window text, the console output and the registry DisplayVersion; Realm is
/// appended to both the default install folder name and the uninstall key name.
/// </summary>
internal static class BuildInfo{internal const string Version="0.2.13";internal const string Realm="CN";}
/// <summary>
/// The Marker file's presence is what makes a folder count as an install. AgreementVersion and
/// AgreementText are written into the consent file at install time, and the text is also shown in
/// the dialog and printed by --agreement.
/// </summary>
class Installer{[DllImport("user32.dll")]static extern bool SetProcessDPIAware();[DllImport("shell32.dll")]static extern void SHChangeNotify(int eventId,uint flags,IntPtr item1,IntPtr item2);const string Product="幕僚测试版",Marker=".armored-staff-install",AgreementVersion="peer-relay-reporting-music-v2",AgreementText="安装协议\r\n\r\n一、本队喇叭\r\n必要时为同房间队友转发端到端加密内容，不解密、不保存。\r\n转发将占用本机网络资源，实际流量随使用情况变化。\r\n客户端仅在内存保留各成员最近 60 秒内容；被举报时，举报人可提交被举报人的这段内容用于审核。\r\n\r\n二、音乐功能声明\r\n1. 本软件只内置网络音乐搜索功能。搜索什么、调用哪一条音乐链接，由用户自己决定，属于用户个人行为。\r\n2. 听音乐、编制乐包、上传自己的音乐、分享或点播乐包给他人，都由用户个人自愿进行。用户应确认自己有权播放、上传和传播相关音乐，并自行承担相应责任。\r\n3. 本软件的服务器不存放、不分发音乐文件；用户上传的自制音乐只保存在用户自己的电脑上。\r\n4. 本软件反对一切侵犯知识产权的行为。权利人认为某条链接或乐包侵犯其权利的，可以通过本软件的投诉渠道告知，我们会及时处理。";
/// <summary>
/// The key lives under HKCU, so registering and removing the app needs no administrator rights;
/// each realm gets its own key.
/// </summary>
const string UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ArmoredStaff-" + BuildInfo.Realm;
 /// <summary>
 /// Each read builds a new array. Install deletes these names from the Desktop and Programs
 /// folders, and --remove-owned deletes them along with the current shortcut.
 /// </summary>
 static string[] LegacyShortcuts{get{return new string[]{"装甲幕僚 CN.lnk","慕聊 CN.lnk","慕聊测试版.lnk"};}}
/// <summary>
/// Shows AgreementText in a modal, fixed-size dialog whose coordinates are scaled for screen DPI.
/// </summary>
private static void ShowAgreement(IWin32Window owner) {
    float scale;
    using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) {
        // The scale is relative to 96 DPI, so a 144 DPI screen gives 1.5.
        scale = graphics.DpiX / 96f;
    }
    // Converts a 96-DPI layout value to pixels; at scale 1.5, 520 becomes 780 and 24 becomes 36.
    int DesignValue(int value) {
        return (int)Math.Round(value * scale);
    }
    Color goldColor = Color.FromArgb(246, 206, 218);
    Color redColor = Color.FromArgb(122, 24, 56);
    Color boxColor = Color.FromArgb(36, 35, 42);
    Color textColor = Color.FromArgb(245, 245, 247);
    Form form = new Form {
        Text = "安装协议",
        ClientSize = new Size(DesignValue(520), DesignValue(360)),
        FormBorderStyle = FormBorderStyle.FixedDialog,
        MaximizeBox = false,
        MinimizeBox = false,
        StartPosition = FormStartPosition.CenterParent,
        BackColor = Color.FromArgb(22, 21, 26),
        ForeColor = textColor,
        Font = new Font("Microsoft YaHei UI", 10.5f)
    };
    TextBox text = new TextBox {
        Multiline = true,
        ReadOnly = true,
        Text = AgreementText,
        Left = DesignValue(24),
        Top = DesignValue(20),
        Width = DesignValue(472),
        Height = DesignValue(260),
        BackColor = boxColor,
        ForeColor = textColor,
        BorderStyle = BorderStyle.None,
        ScrollBars = ScrollBars.Vertical
    };
    Button close = new Button {
        Text = "关闭",
        Left = DesignValue(380),
        Top = DesignValue(300),
        Width = DesignValue(116),
        Height = DesignValue(36),
        DialogResult = DialogResult.OK,
        BackColor = goldColor,
        ForeColor = redColor,
        FlatStyle = FlatStyle.Flat
    };
    close.FlatAppearance.BorderSize = 0;
    form.Controls.Add(text);
    form.Controls.Add(close);
    // Setting both AcceptButton and CancelButton to the same button makes Enter and Esc close the
    // dialog the same way.
    form.AcceptButton = close;
    form.CancelButton = close;
    // The font created for the form is disposed explicitly along with the form.
    using (form.Font)
    using (form) {
        form.ShowDialog(owner);
    }
}
/// <summary>
/// Returns true if any '/'-separated segment, compared in lower case, looks like development state
/// or key material. For example, "cfg/.env.local" matches ".env." and "a/server.KEY" matches
/// ".key". The one public update key path is exempted first, because its ".pem" ending would
/// otherwise match.
/// </summary>
static bool UnsafeName(string name){ if(name.Replace('\\','/')=="resources/app/desktop/update-public.pem") return false; foreach(string part in name.Split('/')){string lower=part.ToLowerInvariant();if(lower==".local"||lower==".state"||lower==".build"||lower==".git"||lower==".env"||lower.StartsWith(".env.")||lower=="desktop-key.txt"||lower.StartsWith("id_rsa")||lower.StartsWith("id_ed25519")||lower.EndsWith(".pem")||lower.EndsWith(".key")||lower.EndsWith(".pfx")||lower.EndsWith(".p12")||(lower.Contains("private")&&lower.Contains("key")))return true;}return false;}
/// <summary>
/// Resolves to LocalApplicationData\Programs\ followed by a name that ends in the realm, which is a
/// per-user location.
/// </summary>
static string DefaultRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","ArmoredStaff-"+BuildInfo.Realm);}}
/// <summary>
/// Returns InstallLocation from the uninstall key only when that folder still holds the marker.
/// Otherwise it returns null, so a stale or edited registry value is ignored.
/// </summary>
static string RegisteredRoot(){using(RegistryKey key=Registry.CurrentUser.OpenSubKey(UninstallKey)){string root=key==null?null:key.GetValue("InstallLocation") as string;return !string.IsNullOrEmpty(root)&&File.Exists(Path.Combine(root,Marker))?root:null;}}
/// <summary>
/// Prefers the registered install and falls back to the default folder.
/// </summary>
static string CurrentRoot{get{return RegisteredRoot()??DefaultRoot;}}
/// <summary>
/// Uses the picked folder as is if it already holds the marker, does not exist, or is empty, and is
/// not a drive root. Otherwise it appends a "Muliao" subfolder. Examples: picking D:\ gives
/// D:\Muliao, a non-empty D:\Games gives D:\Games\Muliao, and an empty D:\Apps stays D:\Apps.
/// </summary>
static string ChooseTarget(string selected){string parent=Path.GetFullPath(selected);bool usable=File.Exists(Path.Combine(parent,Marker))||!Directory.Exists(parent)||!Directory.EnumerateFileSystemEntries(parent).Any();return usable&&Path.GetPathRoot(parent)!=parent?parent:Path.Combine(parent,"Muliao");}
/// <summary>
/// Rejects empty, rooted or colon-bearing entry names, then requires the resolved path to start
/// with root plus a separator. With root C:\App, "../x" resolves to C:\x and fails, and the
/// separator stops a sibling such as C:\App2 from passing the prefix test.
/// </summary>
static string CheckTarget(string root,string name){if(string.IsNullOrEmpty(name)||Path.IsPathRooted(name)||name.Contains(":"))throw new Exception("安装文件路径无效");string target=Path.GetFullPath(Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar)));string rootPrefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(!target.StartsWith(rootPrefix,StringComparison.OrdinalIgnoreCase))throw new Exception("安装文件超出目标目录");return target;}
/// <summary>
/// Walks from root up through every ancestor, skipping levels that do not exist yet, and throws if
/// any existing one is a reparse point.
/// </summary>
static void NoLinks(string root){for(DirectoryInfo d=new DirectoryInfo(root);d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new Exception("安装目录不能使用链接或重定向目录");}
/// <summary>
/// Without the embedded "payload.zip" resource this build can only uninstall, so any install,
/// verify or extract path throws here.
/// </summary>
static Stream Payload(){Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");if(stream==null)throw new Exception("该程序仅用于卸载，缺少安装资源");return stream;}
/// <summary>
/// With verifyOnly true nothing is written, but every entry still passes the path, link, name and
/// required-file checks, and file entries are counted. Entries ending in "/" are folders and are
/// not counted. The high 16 bits of ExternalAttributes hold a Unix mode, and type bits 0xA000 mark
/// a symbolic link. FileMode.CreateNew throws on an existing file rather than overwriting, which is
/// why Install extracts into a fresh staging folder.
/// </summary>
static int Extract(string root,bool verifyOnly){NoLinks(root);int files=0;bool hasExe=false,hasServer=false,hasHelper=false;using(Stream payload=Payload())using(ZipArchive zip=new ZipArchive(payload,ZipArchiveMode.Read)){foreach(ZipArchiveEntry entry in zip.Entries){string name=entry.FullName.Replace('\\','/');string target=CheckTarget(root,name);int type=(entry.ExternalAttributes>>16)&0xF000;if(type==0xA000)throw new Exception("安装资源包含链接");if(name=="ArmoredStaff.exe")hasExe=true;if(name=="resources/app/src/server.mjs")hasServer=true;if(name=="resources/app/desktop/PttHelper.exe")hasHelper=true;if(UnsafeName(name))throw new Exception("安装资源不应包含开发数据或密钥");if(name.EndsWith("/")){if(!verifyOnly)Directory.CreateDirectory(target);}else{if(!verifyOnly){Directory.CreateDirectory(Path.GetDirectoryName(target));using(Stream input=entry.Open())using(FileStream output=new FileStream(target,FileMode.CreateNew))input.CopyTo(output);}files++;}}}
// This check runs only after every entry has been processed, so in write mode the files are
// already on disk when it throws; Install's catch removes the staging folder in that case.
if(!hasExe||!hasServer||!hasHelper)throw new Exception("安装资源不完整");return files;}
/// <summary>
/// Only removes marked folders, and only after the link check on the folder and its ancestors, so
/// an unmarked or redirected path is never deleted recursively.
/// </summary>
static void DeleteOwned(string path){NoLinks(path);if(!File.Exists(Path.Combine(path,Marker)))throw new Exception("拒绝删除未经标记的目录");Directory.Delete(path,true);}
/// <summary>
/// Builds a .lnk file through the late-bound WScript.Shell COM object. The working directory is the
/// exe's folder, Arguments is set only when non-empty, and the icon is set only when the file
/// exists, using resource index 0.
/// </summary>
static void Shortcut(string file,string exe,string arguments,string icon){Type shellType=Type.GetTypeFromProgID("WScript.Shell");object shell=Activator.CreateInstance(shellType);object link=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{file});Type t=link.GetType();t.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{exe});t.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{Path.GetDirectoryName(exe)});if(arguments.Length>0)t.InvokeMember("Arguments",BindingFlags.SetProperty,null,link,new object[]{arguments});if(File.Exists(icon))t.InvokeMember("IconLocation",BindingFlags.SetProperty,null,link,new object[]{icon+",0"});t.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,new object[0]);}
static bool AppIsRunning(){return Process.GetProcessesByName("ArmoredStaff").Length>0;}
/// <summary>
/// Escalates in three steps: ask main windows to close and poll every 200 ms for up to 5 s, then
/// kill whatever is left and poll for up to 8 s, then throw. Per-process errors are swallowed
/// because a process may exit between being listed and being acted on.
/// </summary>
static void CloseRunningApp(){if(!AppIsRunning())return;foreach(Process process in Process.GetProcessesByName("ArmoredStaff")){try{if(process.MainWindowHandle!=IntPtr.Zero)process.CloseMainWindow();}catch{}}DateTime deadline=DateTime.UtcNow.AddSeconds(5);while(AppIsRunning()&&DateTime.UtcNow<deadline)System.Threading.Thread.Sleep(200);foreach(Process process in Process.GetProcessesByName("ArmoredStaff")){try{process.Kill();}catch{}}deadline=DateTime.UtcNow.AddSeconds(8);while(AppIsRunning()&&DateTime.UtcNow<deadline)System.Threading.Thread.Sleep(200);if(AppIsRunning())throw new Exception("幕僚还在运行，更新没有开始");}
/// <summary>
/// Install builds the new copy beside the target, then swaps folders: target moves to a backup (an
/// empty one is removed), the staged folder moves into place. If anything fails, the staged folder
/// is removed and the backup is moved back only when target is gone, so a failed update leaves the
/// old copy.
/// </summary>
static bool Install(string target,bool launch){target=Path.GetFullPath(target);NoLinks(target);string old=RegisteredRoot();if(Directory.Exists(target)&&!File.Exists(Path.Combine(target,Marker))&&Directory.EnumerateFileSystemEntries(target).Any())throw new Exception("目标目录已有其他文件，不能覆盖");bool wasRunning=AppIsRunning();CloseRunningApp();string next=target+".install-"+Guid.NewGuid().ToString("N");string backup=target+".previous-"+Guid.NewGuid().ToString("N");try{Directory.CreateDirectory(next);}catch(UnauthorizedAccessException){throw new Exception("没有权限写入这个位置，请换一个目录（比如 D 盘下的文件夹）。");}File.WriteAllText(Path.Combine(next,Marker),Product);bool movedOld=false;try{Extract(next,false);File.WriteAllText(Path.Combine(next,"安装协议.txt"),AgreementText);File.WriteAllText(Path.Combine(next,"agreement-consent.txt"),"Agreement: "+AgreementVersion+"\nAcceptedUtc: "+DateTime.UtcNow.ToString("o")+"\n"+AgreementText);if(Directory.Exists(target)&&!File.Exists(Path.Combine(target,Marker)))Directory.Delete(target);if(Directory.Exists(target)){Directory.Move(target,backup);movedOld=true;}Directory.Move(next,target);}catch{if(Directory.Exists(next))DeleteOwned(next);if(movedOld&&!Directory.Exists(target))Directory.Move(backup,target);throw;}
// The backup is deleted only after the new folder is in place; its failure is ignored so that the
// shortcuts and the uninstall entry are still written.
if(movedOld){try{DeleteOwned(backup);}catch{}}
// A registered install at a different path is deleted as well; paths are compared
// case-insensitively with trailing backslashes trimmed, and a failure here does not stop the
// install.
if(old!=null&&!string.Equals(Path.GetFullPath(old).TrimEnd('\\'),target.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)){try{DeleteOwned(old);}catch{}}string exe=Path.Combine(target,"ArmoredStaff.exe"),uninstall=Path.Combine(target,"Uninstall.exe"),icon=Path.Combine(target,"resources","app","desktop","muliao.ico");
// Shortcuts are written to both the user's desktop and the Start menu Programs folder.
foreach(Environment.SpecialFolder folder in new[]{Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolder.Programs}){
    foreach(string obsolete in LegacyShortcuts){string shortcut=Path.Combine(Environment.GetFolderPath(folder),obsolete);if(File.Exists(shortcut))File.Delete(shortcut);}
    // Every new shortcut starts the app with "--lite".
    Shortcut(Path.Combine(Environment.GetFolderPath(folder),Product+".lnk"),exe,"--lite",icon);
}
// UninstallString points at Uninstall.exe inside the install folder with --uninstall. DisplayIcon
// falls back to the exe when the icon file is missing.
using(RegistryKey key=Registry.CurrentUser.CreateSubKey(UninstallKey)){key.SetValue("DisplayName",Product);key.SetValue("DisplayVersion",BuildInfo.Version);key.SetValue("Publisher",Product);key.SetValue("InstallLocation",target);key.SetValue("DisplayIcon",File.Exists(icon)?icon:exe);key.SetValue("UninstallString","\""+uninstall+"\" --uninstall");key.SetValue("NoModify",1);key.SetValue("NoRepair",1);}
// The app is relaunched if the caller asked for it or if it was running before the update. The
// return value tells the caller whether that happened, and the setup window skips its completion
// message when it is true.
SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);if(launch||wasRunning)Process.Start(new ProcessStartInfo(exe){UseShellExecute=true,WorkingDirectory=target});return launch||wasRunning;}
/// <summary>
/// The root is this exe's own folder when that folder is marked, otherwise CurrentRoot. Because the
/// running exe sits inside the folder it must delete, it copies itself to the temp folder and
/// starts the copy with --remove-owned, then returns at once.
/// </summary>
static void Uninstall(){string directory=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);string root=File.Exists(Path.Combine(directory,Marker))?directory:CurrentRoot;if(!File.Exists(Path.Combine(root,Marker)))throw new Exception("未找到本软件安装记录");NoLinks(root);if(Process.GetProcessesByName("ArmoredStaff").Length>0)throw new Exception("请先关闭幕僚");if(MessageBox.Show("卸载幕僚测试版？本地录音与玩家数据会保留。",Product,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;string copy=Path.Combine(Path.GetTempPath(),"ArmoredStaff-uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Assembly.GetExecutingAssembly().Location,copy);Process.Start(new ProcessStartInfo(copy,"--remove-owned \""+root+"\""){UseShellExecute=true});}
/// <summary>
/// Any exception from any mode is appended to a temp log, shown in a message box, written to
/// stderr, and makes the exit code 1.
/// </summary>
[STAThread] static int Main(string[] args){try{
if(args.Length==1&&args[0]=="--agreement"){Console.WriteLine(AgreementVersion+"\n"+AgreementText);return 0;}
if(args.Length==1&&args[0]=="--version"){Console.WriteLine(BuildInfo.Version);return 0;}
// Each flag may appear at most once, and duplicates or unknown arguments throw. The install always
// targets CurrentRoot, because no path argument exists.
if(args.Length>0&&args[0]=="--install"){bool accepted=false,launch=false;for(int index=1;index<args.Length;index++){if(args[index]=="--accept-agreement"&&!accepted)accepted=true;else if(args[index]=="--launch"&&!launch)launch=true;else throw new Exception("安装参数无效");}if(!accepted)throw new Exception("必须先明确同意安装协议，再传入 --accept-agreement");Install(CurrentRoot,launch);Console.WriteLine("Installed "+BuildInfo.Version);return 0;}
if(args.Length>0&&args[0]=="--verify"){Console.WriteLine("Verified files: "+Extract(CurrentRoot,true));return 0;}
// The test folder must not exist beforehand, and no marker is written into it.
if(args.Length==2&&args[0]=="--extract-test"){string root=Path.GetFullPath(args[1]);if(Directory.Exists(root))throw new Exception("验证目录必须不存在");Directory.CreateDirectory(root);Extract(root,false);return 0;}
// The console modes above return before DPI awareness and visual styles are set; only the
// window-based modes reach this point.
SetProcessDPIAware();Application.EnableVisualStyles();if(args.Length>0&&args[0]=="--uninstall"){Uninstall();return 0;}
// The 2 s sleep gives the launching uninstaller time to exit. Then the marked folder, the current
// and legacy shortcuts, and the uninstall key are removed; passing false means a missing key does
// not throw.
if(args.Length==2&&args[0]=="--remove-owned"){System.Threading.Thread.Sleep(2000);DeleteOwned(Path.GetFullPath(args[1]));foreach(Environment.SpecialFolder folder in new[]{Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolder.Programs}){foreach(string file in new[]{Product+".lnk"}.Concat(LegacyShortcuts)){string shortcut=Path.Combine(Environment.GetFolderPath(folder),file);if(File.Exists(shortcut))File.Delete(shortcut);}}Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);return 0;}
// Any other argument combination is refused; only an empty argument list opens the setup window.
if(args.Length!=0)throw new Exception("未知参数");
Color gold=Color.FromArgb(0xF6,0xCE,0xDA),red=Color.FromArgb(0x7A,0x18,0x38),muted=Color.FromArgb(0xAA,0xAA,0xB6),panel=Color.FromArgb(0x24,0x23,0x2A),text=Color.FromArgb(0xF5,0xF5,0xF7);
float scale;
// The setup window uses the same 96-DPI scaling as the agreement dialog.
using (var graphics = Graphics.FromHwnd(IntPtr.Zero)) { scale = graphics.DpiX / 96f; }
int DesignValue(int value) { return (int)Math.Round(value * scale); }
// chosen starts at the registered or default root and changes only through the browse dialog. A
// failure to extract the window icon is ignored.
string chosen=CurrentRoot;Form form=new Form{Text=Product+" 安装",ClientSize=new Size(DesignValue(564),DesignValue(330)),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,StartPosition=FormStartPosition.CenterScreen,BackColor=Color.FromArgb(22,21,26),ForeColor=text,Font=new Font("Microsoft YaHei UI",9.5f)};try{form.Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}Label title=new Label{Text=Product,Left=DesignValue(28),Top=DesignValue(22),Width=DesignValue(510),Height=DesignValue(44),ForeColor=gold,Font=new Font("Microsoft YaHei UI",20,FontStyle.Bold)};Label sub=new Label{Text="坦克世界里的悬浮小球：本队喇叭、说话记录、表情包、同袍战队。\nWindows 测试版 "+BuildInfo.Version,Left=DesignValue(30),Top=DesignValue(72),Width=DesignValue(510),Height=DesignValue(46),ForeColor=muted};Label label=new Label{Text="安装位置（自己的用户目录或 D 盘等位置不需要管理员权限）",Left=DesignValue(30),Top=DesignValue(126),Width=DesignValue(510),Height=DesignValue(22),ForeColor=muted};TextBox path=new TextBox{Text=chosen,ReadOnly=true,Left=DesignValue(30),Top=DesignValue(150),Width=DesignValue(400),BackColor=panel,ForeColor=text,BorderStyle=BorderStyle.FixedSingle};Button browse=new Button{Text="更改…",Left=DesignValue(440),Top=DesignValue(149),Width=DesignValue(100),Height=path.Height+DesignValue(2),BackColor=panel,ForeColor=text,FlatStyle=FlatStyle.Flat};
browse.FlatAppearance.BorderColor=Color.FromArgb(70,68,80);

CheckBox agreement=new CheckBox{Text="我已阅读并同意《安装协议》",Left=DesignValue(30),Top=DesignValue(196),AutoSize=true,Checked=false};LinkLabel agreementLink=new LinkLabel{Text="查看安装协议",Left=DesignValue(30),Top=DesignValue(226),AutoSize=true,LinkColor=gold,ActiveLinkColor=text,VisitedLinkColor=gold,LinkBehavior=LinkBehavior.HoverUnderline};Button install=new Button{Text="同意协议后安装",Enabled=false,Left=DesignValue(380),Top=DesignValue(268),Width=DesignValue(160),Height=DesignValue(38),BackColor=gold,ForeColor=red,FlatStyle=FlatStyle.Flat,Font=new Font("Microsoft YaHei UI",10.5f,FontStyle.Bold)};install.FlatAppearance.BorderSize=0;
// The dialog opens at chosen if that folder exists, otherwise at its parent. The picked folder
// goes through ChooseTarget, so the shown path may gain a subfolder.
browse.Click+=(sender,e)=>{using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="选择幕僚测试版的安装位置",SelectedPath=Directory.Exists(chosen)?chosen:Path.GetDirectoryName(chosen),ShowNewFolderButton=true})if(dialog.ShowDialog(form)==DialogResult.OK){chosen=ChooseTarget(dialog.SelectedPath);path.Text=chosen;}};
agreementLink.LinkClicked+=(sender,e)=>ShowAgreement(form);
// The install button is enabled only while the agreement box is checked.
agreement.CheckedChanged+=(sender,e)=>{install.Enabled=agreement.Checked;install.Text=agreement.Checked?"安装":"同意协议后安装";};
// DoEvents repaints the button text before Install blocks the UI thread. On failure the message is
// shown and both buttons are enabled again for a retry.
install.Click+=(sender,e)=>{install.Enabled=false;browse.Enabled=false;install.Text="正在安装";Application.DoEvents();try{bool launched=Install(chosen,false);if(!launched)MessageBox.Show("安装完成。请从桌面上的「"+Product+"」打开。",Product);form.Close();}catch(Exception failure){MessageBox.Show(failure.Message,Product);install.Enabled=true;browse.Enabled=true;install.Text="重试";}};
// Application.Run blocks until the form closes, either after a successful install or when the user
// closes it.
form.Controls.AddRange(new Control[]{title,sub,label,path,browse,agreement,agreementLink,install});Application.Run(form);return 0;}catch(Exception error){try{File.AppendAllText(Path.Combine(Path.GetTempPath(),"muliao-install.log"),DateTime.Now.ToString("o")+" "+error.Message+"\r\n");}catch{}MessageBox.Show(error.Message,Product);Console.Error.WriteLine(error.Message);return 1;}}}
