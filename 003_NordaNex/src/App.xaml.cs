/*
 * Starts the WPF application: it enforces a single running instance, registers global exception
 * logging, repairs version.json beside the install, builds the data services around one shared
 * DatabaseService, seeds defaults and then shows the login window modally. The services are static
 * properties that hold null until OnStartup assigns them. IsAlreadyRunning keeps its mutex in a
 * static field, and OnExit releases that mutex. Log appends to startup.log, and LogSelf lets
 * static callers reach that log through the running App.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using NordaNex.Helpers;
using NordaNex.Services;
using NordaNex.Views;

using Lornetia.Shared.Models;
using Shared = Lornetia.Shared;

namespace NordaNex
{
    public partial class App : Application
    {
        /// <summary>
        /// Sits in the executable's base directory, so logging needs that folder to be writable;
        /// Log ignores any write failure.
        /// </summary>
        private readonly string _logPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"startup.log");
        public static User? CurrentUser{get;set;}
        /// <summary>
        /// Evaluated on each read; yields 0 while no user is logged in.
        /// </summary>
        public static int CurrentUserId=>CurrentUser?.Id??0;
        /// <summary>
        /// Falls back to the administrator label while CurrentUser is null.
        /// </summary>
        public static string CurrentUserName=>CurrentUser?.DisplayName??"管理员";
        /// <summary>
        /// The null! initializer only silences the nullable warning; these properties really hold
        /// null until OnStartup assigns them.
        /// </summary>
        public static DatabaseService Database{get;private set;}=null!;
        public static UserService UserService{get;private set;}=null!;
        public static TableService TableService{get;private set;}=null!;
        public static OrderService OrderService{get;private set;}=null!;
        public static RoomService RoomService{get;private set;}=null!;
        public static RoomCategoryService RoomCategoryService{get;private set;}=null!;
        public static ProductService ProductService{get;private set;}=null!;
        public static ProductCategoryService ProductCategoryService{get;private set;}=null!;
        public static ShiftHandoverService ShiftHandoverService{get;private set;}=null!;
        public static SystemSettingService SystemSettingService{get;private set;}=null!;
        public static BackupService BackupService{get;private set;}=null!;
        public static bool IsDarkTheme{get;set;}=false;
        /// <summary>
        /// Held for the whole process lifetime so the named mutex stays owned; OnExit releases and
        /// disposes it.
        /// </summary>
        private static Mutex? _singleInstanceMutex;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Returns true only when another instance holds the mutex and it could not be taken over.
        /// If other NordaNex processes exist, they are killed and this instance takes the mutex, so
        /// the newest launch wins. A leftover mutex with no process behind it is cleared and
        /// retaken.
        /// </summary>
        private static bool IsAlreadyRunning()
        {
            bool createdNew;
            // Test-channel builds use a separate name, so a test build and a release build do not
            // block each other; the Global prefix puts the name in the machine-wide namespace,
            // across user sessions.
            string mutexName=AppVersion.IsTestChannel?"Global\\NordaNex_Test_SingleInstance":"Global\\NordaNex_SingleInstance";
            // initiallyOwned is true, but this thread gains ownership only when createdNew comes
            // back true; otherwise another holder already exists.
            _singleInstanceMutex=new Mutex(true,mutexName,out createdNew);

            if(!createdNew)
            {
                try
                {
                    var currentProcess=Process.GetCurrentProcess();
                    // Matches by process name and drops this process by Id, so only other copies
                    // with the same executable name count.
                    var existingProcesses=Process.GetProcessesByName("NordaNex").Where(p=>p.Id!=currentProcess.Id).ToList();

                    // 没有其他 NordaNex 进程 → 残留 mutex（崩溃后未清理）
                    // 彻底清理 mutex 再重试，避免 MutexException 抛出
                    if(existingProcesses.Count==0)
                    {
                        // 先释放本次创建的 mutex
                        try{_singleInstanceMutex.Dispose();}catch{}
                        // 尝试打开并清理旧 mutex
                        try
                        {
                            // ReleaseMutex throws when the calling thread does not own the mutex;
                            // the inner catch absorbs that, and the handle is disposed anyway.
                            var existing=Mutex.OpenExisting(mutexName);
                            try{existing.ReleaseMutex();}catch{}
                            existing.Dispose();
                        }
                        catch{}
                        // 重新创建（此时 mutex 名可能被旧 mutex 的幽灵 handle 锁定，需要忽略异常）
                        try
                        {
                            // If the name is still held, createdNew stays false and control falls
                            // through to return true.
                            _singleInstanceMutex=new Mutex(true,mutexName,out createdNew);
                            if(createdNew)return false;  // 清理成功，允许启动
                        }
                        catch
                        {
                            // UnauthorizedAccessException 或其他异常 → 尝试用自定义安全属性创建
                            try
                            {
                                var sec=new System.Security.AccessControl.MutexSecurity();
                                sec.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                                    new System.Security.Principal.NTAccount(Environment.UserDomainName+"\\"+Environment.UserName),
                                    System.Security.AccessControl.MutexRights.FullControl,
                                    System.Security.AccessControl.AccessControlType.Allow));
                                _singleInstanceMutex=MutexAcl.Create(true,mutexName,out createdNew,sec);
                                if(createdNew)return false;
                            }
                            catch{}
                        }
                    }
                    else
                    {
                        // 有残留 NordaNex 进程 → 杀掉，然后清理 mutex 允许启动
                        foreach(var proc in existingProcesses)
                        {
                            // Kill is followed by up to two seconds of waiting, so the process can
                            // exit and drop its mutex handle before the reopen below;
                            // access-denied or already-exited errors are ignored, and the loop
                            // moves on.
                            try{proc.Kill();proc.WaitForExit(2000);}catch{}
                            proc.Dispose();
                        }

                        // 释放旧 mutex 并清理
                        try{_singleInstanceMutex.Dispose();}catch{}
                        try
                        {
                            var existing=Mutex.OpenExisting(mutexName);
                            try{existing.ReleaseMutex();}catch{}
                            existing.Dispose();
                        }
                        catch{}
                        // If some handle still keeps the name alive, createdNew is false and the
                        // method reports another instance; an exception here lands in the outer
                        // catch with the same result.
                        _singleInstanceMutex=new Mutex(true,mutexName,out createdNew);
                        if(createdNew)return false; // 清理后创建成功，允许启动
                    }
                }
                catch{}
                // Reached on every path that did not end with a freshly created mutex, including
                // any swallowed exception.
                return true;
            }
            // The mutex was new on the first try, so this process owns it until OnExit.
            return false;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Runs before any read of BrandService.Config, such as the brand name in the
            // duplicate-instance message below.
            Shared.Services.BrandService.EnsureDefault();

            // ★ 初始化拉卡拉参数（商户号/终端号）
            try{NordaNex.Services.LakalaPaymentService.Configure(SystemSettingService.GetSetting("LakalaMerchantNo","")??"",SystemSettingService.GetSetting("LakalaTermNo","")??"");}
            catch{}

            // ★ 启动时杀残留 Launcher 进程
            try{
                var currentPid=Process.GetCurrentProcess().Id;
                var procs=Process.GetProcessesByName("BriraVex");
                foreach(var proc in procs)
                {
                    try
                    {
                        // StartTime can throw for a process this user cannot inspect; the
                        // per-process catch skips that process, and finally still disposes the
                        // handle.
                        var age=DateTime.Now-proc.StartTime;
                        // A BriraVex process started 25 seconds ago is killed, while one started 4
                        // seconds ago is left running.
                        if(age.TotalSeconds>10)
                        {
                            Log($"清理残留Launcher进程 PID={proc.Id} 运行{age.TotalSeconds:F0}秒");
                            proc.Kill();proc.WaitForExit(2000);
                        }
                    }catch{}
                    finally{try{proc.Dispose();}catch{}}
                }
            }catch{}

            // ★ Launcher 自愈守护
            LauncherSelfHeal.StartAsync(msg => LogSelf(msg));

            Helpers.DataGridHelper.Initialize();

            // On a duplicate, a message is shown and Shutdown is requested; return keeps the rest
            // of startup, including the exception handlers, from being registered.
            if(IsAlreadyRunning())
            {
                MessageDialog.ShowInfo(Shared.Services.BrandService.Config.BrandName+"已在运行中，请勿重复打开！","提示");
                Shutdown();
                return;
            }

            // ★ 全局异常捕获，阻止闪退时静默崩溃
            AppDomain.CurrentDomain.UnhandledException+=(s,args)=>
            {
                // ExceptionObject is typed object and may not be an Exception, so ex can be null
                // and the messages use ex?.Message.
                var ex=args.ExceptionObject as Exception;
                Log($"未处理异常: {ex}");
                // Falls back to the stock MessageBox if the custom dialog itself fails.
                try{MessageDialog.ShowError("发生未处理的异常:\n"+ex?.Message,"错误");}
                catch{MessageBox.Show("发生未处理的异常:\n"+ex?.Message,"错误",MessageBoxButton.OK,MessageBoxImage.Error);}
            };
            this.DispatcherUnhandledException+=(s,args)=>
            {
                Log($"UI线程异常: {args.Exception}");
                try{MessageDialog.ShowError("发生UI异常:\n"+args.Exception.Message,"错误");}
                catch{MessageBox.Show("发生UI异常:\n"+args.Exception.Message,"错误",MessageBoxButton.OK,MessageBoxImage.Error);}
                // Marking the exception handled keeps the application running after a UI-thread
                // exception instead of terminating it.
                args.Handled=true;
            };

            try
            {
                Log("=== 程序启动 ===");
                Log($"版本: {AppVersion.Current}");

                // ★ 关键：exe 替换后 version.json 可能未同步更新，检测并自动修正
                // 防止 Launcher 读旧的 version.json 再次推送相同版本造成死循环
                FixVersionJson();

                Log("初始化主题...");
                // Theme initialization runs before ApplyBrandColors, so the brand writes to the
                // accent and header resources come after it.
                ThemeHelper.Initialize();
                ApplyBrandColors();

                Log("初始化数据库...");
                // Initialize runs before any service is built, and each service below is handed
                // this same instance.
                Database=new DatabaseService();
                Database.Initialize();
                UserService=new UserService(Database);
                TableService=new TableService(Database);
                OrderService=new OrderService(Database);
                RoomService=new RoomService(Database);
                RoomCategoryService=new RoomCategoryService(Database);
                ProductService=new ProductService(Database);
                ProductCategoryService=new ProductCategoryService(Database);
                ShiftHandoverService=new ShiftHandoverService(Database);
                SystemSettingService=new SystemSettingService(Database);
                // Records the running version as DbVersion on every start; a failure here is
                // ignored.
                try{SystemSettingService.SetSetting("DbVersion",Shared.Models.AppVersion.Current,"数据库版本号");}catch{}

                Log("启动备份服务...");
                // Built without the database instance and disposed in OnExit.
                BackupService=new BackupService();
                BackupService.Start();

                Log("初始化默认数据...");
                InitializeDefaultData();

                AskToLoadSampleData();

                Log("准备显示登录窗口...");
                var loginWindow=new LoginWindow();
                // ShowDialog blocks OnStartup until the login window closes.
                loginWindow.ShowDialog();
            }
            catch(Exception ex)
            {
                // An exception from any step above is logged with its full stack trace and
                // reported with the log path, and then OnStartup returns.
                Log($"启动异常: {ex}");
                MessageDialog.ShowError("程序启动失败: "+ex.Message+"\n\n详情已记录到 "+_logPath,"错误");
            }
        }

        /// <summary>
        /// 修正 version.json：若 exe 的文件版本的 x.y.z 部分与 version.json 里的 version 不同，
        /// 则自动更新 version.json。
        /// 解决自动更新后 version.json 未覆盖导致 Launcher 反复推送相同版本的死循环问题。
        /// </summary>
        private void FixVersionJson()
        {
            try
            {
                // The null-forgiving operators assume the main module and its file name are
                // available; a failure there is caught below and logged.
                var exePath=Process.GetCurrentProcess().MainModule!.FileName!;
                var fvi=FileVersionInfo.GetVersionInfo(exePath);
                if(string.IsNullOrEmpty(fvi.FileVersion))
                {
                    Log("FixVersionJson: exe 文件版本为空，跳过");
                    return;
                }

                var parts=fvi.FileVersion.Split('.');
                string fileVer=parts.Length>=3?$"{parts[0]}.{parts[1]}.{parts[2]}":fvi.FileVersion;

                // 找 version.json（application 目录在 WorkDir 的父级）
                var appRoot=Path.GetDirectoryName(Path.GetDirectoryName(exePath));
                // version.json is looked up in the parent of the executable's folder, so for an
                // exe in <root>\bin the file is <root>\version.json; an exe at a drive root yields
                // null here.
                if(appRoot==null)
                {
                    Log("FixVersionJson: 无法获取上级目录，跳过");
                    return;
                }
                var versionFile=Path.Combine(appRoot,"version.json");

                if(!File.Exists(versionFile))
                {
                    Log("FixVersionJson: version.json 不存在，创建新文件");
                    // A new file carries the exe version, an empty downloadUrl and sha256, and a
                    // fileSize of 0.
                    var json="{\"version\":\""+fileVer+"\",\"downloadUrl\":\"\",\"sha256\":\"\",\"fileSize\":0}";
                    File.WriteAllText(versionFile,json);
                    Log($"FixVersionJson: 已创建 version.json，版本 {fileVer}");
                    return;
                }

                var content=File.ReadAllText(versionFile);
                // A null result, for content that cannot be read, counts as a mismatch, and the
                // file is rewritten.
                var jsonVer=Shared.Helpers.JsonHelper.Deserialize<Shared.Models.RemoteVersionInfo>(content);

                if(jsonVer!=null && jsonVer.Version==fileVer)
                {
                    Log($"FixVersionJson: 版本一致 ({fileVer})，无需修正");
                    return;
                }

                var oldVer=jsonVer?.Version??"(解析失败)";
                Log($"FixVersionJson: 修正版本号 {oldVer} → {fileVer}");

                // 重写 version 字段，保留 downloadUrl
                var downloadUrl=jsonVer?.DownloadUrl??"";
                // Only downloadUrl carries over from the old file; sha256 is emptied and fileSize
                // is set to 0.
                var json2="{\"version\":\""+fileVer+"\",\"downloadUrl\":\""+downloadUrl+"\",\"sha256\":\"\",\"fileSize\":0}";
                File.WriteAllText(versionFile,json2);
                Log($"FixVersionJson: 已写入 version.json，版本 {fileVer}");
            }
            catch(Exception ex)
            {
                // All failures, I/O and parse errors included, are only logged, so this step never
                // stops startup.
                Log($"FixVersionJson 失败: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private void InitializeDefaultData()
        {
            // Creates the admin account only when no users exist, so existing installs keep their
            // accounts.
            if(!UserService.HasUsers())
            {
                Log("创建默认用户...");
                UserService.CreateUser("admin","admin123","管理员",UserRole.Admin);
            }
            if(!TableService.HasTables())
            {
                Log("创建默认台位...");
                // The {i:00} format pads to two digits: i=1 gives A01 and i=8 gives A08, and the
                // second loop adds V01 and V02; all of this runs only when no tables exist.
                for(int i=1;i<=8;i++)
                    TableService.CreateTable($"A{i:00}",$"{i}号台",0,20);
                for(int i=1;i<=2;i++)
                    TableService.CreateTable($"V{i:00}",$"VIP{i}号台",1,35);
            }
        }

        private void AskToLoadSampleData()
        {
            try
            {
                // Once SampleDataAsked is true the method returns at once, so the prompt appears
                // at most once per database.
                var hasAsked=SystemSettingService.GetSetting("SampleDataAsked","");
                if(hasAsked=="true")return;

                // A null service counts as zero items instead of throwing.
                var roomCount=RoomService!=null?RoomService.GetAllActive().Count:0;
                var prodCount=ProductService!=null?ProductService.GetAllProducts().Count:0;

                // A database that already has rooms or products is treated as in use: the flag is
                // set and no prompt is shown.
                if(roomCount>0||prodCount>0)
                {
                    SystemSettingService.SetSetting("SampleDataAsked","true","是否已提示加载示例数据");
                    return;
                }

                string brandName=Shared.Services.BrandService.Config.BrandName;
                var dialog=ConfirmDialog.Show(
                    $"检测到这是首次使用{brandName}系统，是否加载示例数据？\n\n"+
                    $"示例数据包含：\n"+
                    $"  - 5个商品分类 + 27个商品\n"+
                    $"  - 4个包间类别 + 10个包间\n\n"+
                    $"您也可以稍后在「系统设置 → 数据管理」中手动加载。\n\n"+
                    $"选择「确认」加载示例数据，选择「取消」保持空白数据库。",
                    "首次使用",
                    "加载",
                    "取消");

                // Confirm seeds the sample data through DatabaseService; cancel leaves the
                // database empty.
                if(dialog)
                {
                    Log("用户选择加载示例数据...");
                    Database.SeedTestData();
                    MessageDialog.ShowInfo("示例数据已加载成功！","提示");
                }

                // Set after either answer, so declining also suppresses later prompts; an
                // exception before this line leaves the flag unset, and the question returns on
                // the next start.
                SystemSettingService.SetSetting("SampleDataAsked","true","是否已提示加载示例数据");
            }
            catch(Exception ex)
            {
                Log("询问示例数据失败: "+ex.Message);
            }
        }

        private void ApplyBrandColors()
        {
            try
            {
                var config=Shared.Services.BrandService.Config;
                // The primary colour arrives as a string parsed by ColorConverter; an unparsable
                // value throws, is logged, and leaves the resources unchanged.
                var brandColor=(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Shared.Services.BrandService.GetPrimaryColorHex());
                var brushBrand=new System.Windows.Media.SolidColorBrush(brandColor);
                // Freezing makes the brush immutable, so the one instance can be shared by both
                // brush keys and read from any thread.
                brushBrand.Freeze();

                // AccentColor/AccentBrush 和 HeaderColor/HeaderBrush 都用品牌色（侧边栏+标题栏统一）
                Current.Resources["AccentColor"]=brandColor;
                Current.Resources["AccentBrush"]=brushBrand;
                Current.Resources["HeaderColor"]=brandColor;
                Current.Resources["HeaderBrush"]=brushBrand;
            }
            catch(Exception ex)
            {
                Log("应用品牌颜色失败: "+ex.Message);
            }
        }

        private void Log(string message)
        {
            // Each line gets a millisecond timestamp; write failures are swallowed so logging can
            // never break its caller.
            try{File.AppendAllText(_logPath,$"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}"+Environment.NewLine);}catch{}
        }

        public static void LogSelf(string message)
        {
            // Static bridge for callers without an App reference, such as the launcher self-heal
            // callback; it does nothing when Current is null or is not an App.
            try{((App)Current)?.Log(message);}catch{}
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // BackupService is still null if startup ended before it was created, hence the
            // null-conditional call.
            BackupService?.Dispose();
            try
            {
                // ReleaseMutex throws when this thread does not own the mutex, for example after
                // IsAlreadyRunning found another instance; the catch lets shutdown continue.
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
            }
            catch{}
            // After the base exit handling, Environment.Exit(0) ends the process even if other
            // foreground threads are still alive.
            base.OnExit(e);
            // ★ 主动终止进程
            Environment.Exit(0);
        }
    }
}
