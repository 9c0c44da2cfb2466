/*
 * Runs the vault reset screen: ResetAsync asks for confirmation, resets the vault and navigates
 * on, while IsBusy, exposed inverted as CanAct, blocks both reset and close.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.Resources;
using jalsaTix.Services.Auth.Flow;
using Microsoft.Maui.Controls;

namespace jalsaTix.ViewModels.Auth
{
    public sealed class VaultResetViewModel : AuthViewModelBase
    {
        private readonly AuthFlowContext m_context;
        private bool m_isBusy;

        public VaultResetViewModel(AuthFlowContext context)
        {
            m_context = context;
        }

        public bool IsBusy
        {
            get => m_isBusy;
            private set
            {
                // CanAct is computed from the same field, so it is raised only when IsBusy really
                // changes.
                if (SetProperty(ref m_isBusy, value))
                    OnPropertyChanged(nameof(CanAct));
            }
        }

        /// <summary>
        /// Gets whether the actions can be invoked.
        /// </summary>
        public bool CanAct => !m_isBusy;

        public async Task ResetAsync(Page page)
        {
            if (m_isBusy) return;

            var confirmed = await Services.Forms.FormDialogService.ConfirmAsync(page,
                AppResource.VaultResetConfirmTitle,
                AppResource.VaultResetConfirmText,
                AppResource.ForgotMasterResetButton,
                AppResource.Cancel);

            // Nothing is changed unless the user confirms.
            if (!confirmed) return;

            IsBusy = true;
            try
            {
                await m_context.Vault.ResetVaultAsync();
                // Navigation runs only when the reset finished without throwing.
                await m_context.Navigator.AfterVaultResetAsync();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Re-enables both actions whether the reset succeeded or threw.
                IsBusy = false;
            }
        }

        public Task CloseAsync(Page page)
        {
            // While busy, a close request is ignored and a completed task is returned.
            return m_isBusy ? Task.CompletedTask : page.Navigation.PopModalAsync(false);
        }
    }
}
