using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Monitor.Initializer;

/// <summary>기본 프레젠테이션만 초기화하고 전용 유지보수 진입은 초기화 엔진에 위임한다.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>프론트엔드를 표시하기 전에 배포 복구 요청을 처리한다.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // The flag may appear anywhere in the arguments, in any letter case.
        if (e.Args.Contains(
            "--repair-deployment",
            StringComparer.OrdinalIgnoreCase))
        {
            using (var services = DefaultInitializationOperations.CreateDefault())
            {
                var runner = new DeploymentRepairRunner(services);
                var result = runner.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
                // The exit code is 0 only on success, otherwise 1.
                Shutdown(result.Succeeded ? 0 : 1);
            }

            // Returning without base.OnStartup keeps the StartupUri window from ever being
            // created.
            return;
        }

        base.OnStartup(e);
    }
}
