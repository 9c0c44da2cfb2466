namespace jalsaTix.Updater
{
    /// <summary>The helper's hold on its install folder.</summary>
    internal interface IUpdaterInstance
    {
        /// <summary>A second launch asked for the app while the helper ran.</summary>
        bool ActivateRequested { get; }

        /// <summary>Lets go of the folder, so a relaunched app no longer sees a helper.</summary>
        void Release();
    }
}
