using SQLite;
using System;

namespace jalsaTix.ItemDataLib.Models
{
    /// <summary>
    /// Settings data
    /// </summary>
    [Serializable]
    public class SettingsData
    {
        /// <summary>
        /// Id 
        /// </summary>
        [PrimaryKey, AutoIncrement] public int Id { get; set; }

        /// <summary>
        /// Encrypted Master password
        /// </summary>
        [Unique] public string PIN { get; set; }

        /// <summary>
        /// Is use Master password
        /// </summary>
        public bool IsEnabledPIN { get; set; }

        /// <summary>
        /// Is use finger
        /// </summary>
        public bool IsEnabledFinger { get; set; }

        /// <summary>
        /// Time for clear clipboard
        /// </summary>
        public int TimeClearClipboard { get; set; }

        /// <summary>
        /// Time valid account password
        /// </summary>
        public int PasswordTimeValid { get; set; }

        /// <summary>
        /// Host name WebDav Yandex disk
        /// </summary>
        public string WebDavHostName { get; set; } = string.Empty;

        /// <summary>
        /// Root path WebDav Yandex disk
        /// </summary>
        public string WebDavRootPath { get; set; } = string.Empty;

        /// <summary>
        /// User name WebDav Yandex disk
        /// </summary>
        public string WebDavUserName { get; set; } = string.Empty;

        /// <summary>
        /// Password WebDav Yandex disk
        /// </summary>
        public string WebDavPassword { get; set; } = string.Empty;

        /// <summary>
        /// Last time sync WebDav Yandex disk
        /// </summary>
        public DateTime LastTimeSync { get; set; }

        /// <summary>
        /// Auto sync WebDav Yandex disk
        /// </summary>
        public bool IsAutoSync { get; set; }

        /// <summary>
        /// Sorting type gridview
        /// </summary>
        public int SortType { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public SettingsData()
        {
            Id = 0;
            PIN = string.Empty;
            // A fresh settings row has the PIN check on but no PIN yet, so IsExistsPIN returns
            // false until one is saved.
            IsEnabledPIN = true;
            IsEnabledFinger = false;
            IsAutoSync = false;
            // Clipboard timeout in seconds.
            TimeClearClipboard = 10; // 10 seconds
            PasswordTimeValid = 0;
            SortType = 0;
        }
        /// <summary>
        /// True when any PIN value is stored, whether or not IsEnabledPIN is set.
        /// </summary>
        public bool IsExistsPIN()
        {
            return !string.IsNullOrEmpty(PIN);
        }
    }
    /// <summary>
    /// Master data
    /// </summary>
    [Serializable]
    public class MasterData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MasterData()
        {
            // MasterPwd starts empty, not null.
            Id = 0;
            MasterPwd = string.Empty;
        }

        /// <summary>
        /// Id 
        /// </summary>
        [PrimaryKey, AutoIncrement] public int Id { get; set; }

        /// <summary>
        /// Encrypted Master Password
        /// </summary>
        [Unique] public string MasterPwd { get; set; }
    }

    
}
