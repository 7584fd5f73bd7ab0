/*
 * Wraps the Velopack UpdateManager for one fixed update feed. The steps run in order: check,
 * download, then apply and restart, and each step creates its own manager.
 */
using System;
using System.Threading.Tasks;
using Velopack;

namespace SelectorImpresoras.Services
{
    public static class UpdateService
    {
        private const string UpdateUrl =
            "https://updates.example/valtalio/";

        public static async Task<UpdateInfo?> BuscarActualizacionAsync()
        {
            try
            {
                var manager = new UpdateManager(UpdateUrl);

                // A copy not installed through Velopack cannot update, so the check reports no
                // update, just as it does on any exception below.
                if (!manager.IsInstalled)
                {
                    return null;
                }

                return await manager.CheckForUpdatesAsync();
            }
            catch
            {
                return null;
            }
        }

        public static async Task DescargarAsync(
            UpdateInfo update,
            Action<int>? progreso = null)
        {
            // Unlike the check, download errors reach the caller. progreso, when given, is passed
            // through as the progress callback.
            var manager = new UpdateManager(UpdateUrl);

            await manager.DownloadUpdatesAsync(update, progreso);
        }

        public static void AplicarYReiniciar(UpdateInfo update)
        {
            var manager = new UpdateManager(UpdateUrl);

            // Expects an update already fetched with DescargarAsync.
            manager.ApplyUpdatesAndRestart(update);
        }
    }
}
