/*
 * Starts the WPF application in one of two modes: with a --licenses argument it only shows the
 * embedded third-party notices text in a read-only window, otherwise it builds the session log,
 * HTTP client, downloader and view model and opens the main window. The session is created first
 * so its log can record a later startup failure. OnExit disposes the objects in the reverse of
 * their creation order.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;

namespace FendeDor;

public partial class App : Application
{
    /// <summary>
    /// These stay null in licenses mode, or if startup fails partway, so OnExit disposes them with
    /// null checks.
    /// </summary>
    HttpClient? client; Services.DriverDownloader? downloader; Services.SessionFiles? session; ViewModels.MainViewModel? viewModel;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The flag matches in any position and in any letter case.
        try { if (e.Args.Contains("--licenses", StringComparer.OrdinalIgnoreCase)) {
                using var s = typeof(App).Assembly.GetManifestResourceStream("FendeDor.ThirdPartyNotices") ?? throw new InvalidOperationException("라이선스 리소스를 찾을 수 없습니다.");
                using var r = new StreamReader(s);
                MainWindow = new Window { Title = "FendeDor - 오픈소스 라이선스", Width = Math.Min(900, SystemParameters.WorkArea.Width), Height = Math.Min(640, SystemParameters.WorkArea.Height), WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = new System.Windows.Controls.TextBox { Text = r.ReadToEnd(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto } };
                // Returning here skips creating all services, so OnExit has nothing of its own to
                // dispose.
                MainWindow.Show(); return;
            }
            session = new();
            // The 65-second timeout applies to each request sent through this shared client.
            client = new() { Timeout = TimeSpan.FromSeconds(65) }; client.DefaultRequestHeaders.UserAgent.ParseAdd("FendeDor/1.0");
            downloader = new(AppContext.BaseDirectory, null);
            viewModel = new(new Providers.NvidiaProvider(client), downloader, session, new Services.PackageExtractor(AppContext.BaseDirectory,session.log), new Services.DriverStoreRegistrar(session.log), null);
            MainWindow = new Views.MainWindow(viewModel);
            MainWindow.Show();
        }
        catch(Exception ex){session?.log("시작 실패: "+ex.Message);MessageBox.Show("프로그램을 시작하지 못했습니다. 실행 파일 폴더의 쓰기 권한을 확인해 주세요.\n\n"+ex.Message,"FendeDor",MessageBoxButton.OK,MessageBoxImage.Error);Shutdown(1);}
    }
    protected override void OnExit(ExitEventArgs e){viewModel?.Dispose();downloader?.Dispose();client?.Dispose();session?.Dispose();base.OnExit(e);}
}
