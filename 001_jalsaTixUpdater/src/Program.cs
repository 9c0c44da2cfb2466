using System;
using System.Windows.Forms;
using jalsaTix.Updater.Contract;

namespace jalsaTix.Updater
{
    internal static class Program
    {
        /// <summary>
        /// jalsaTix.Updater.exe --plan "&lt;Updates&gt;\install-plan.json". Exit codes: 0 done,
        /// 1 no valid plan, 3 another helper runs for the same install folder.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string planPath = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--plan")
                {
                    planPath = args[i + 1];
                }
            }

            InstallPlan plan = InstallContractJson.ReadPlan(planPath, out _);
            if (plan == null)
            {
                return UpdaterFlow.ExitBadPlan;
            }

            var log = new UpdaterLog(plan.UpdaterLog);
            log.Write("start", "mode=" + plan.Mode + " target=" + plan.TargetVersion);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var window = new UpdaterWindow(UpdaterText.From(plan.Texts, plan.TargetVersion)))
            using (UpdaterInstance instance = UpdaterInstance.TryAcquire(plan.App.InstallFolder, window.ShowActivated, out string status))
            {
                return new UpdaterFlow(plan, log, new UpdaterSystem(), window).Run(instance, status);
            }
        }
    }
}
