using System.Security.Cryptography;

namespace jalsaTix.ItemDataLib.Forms
{
	public enum PostSaveAction
	{
        /// <summary>
        /// Each value is what the screen does after a record is saved.
        /// </summary>
        HighlightInList,                 // подсветить записи в списке
        OpenInRecordPane,                // Открыть запись в правой панели 
        ClearSearchThenHighlight,        // очистить строку поиска и подсветить добавленную или изменённую запись
        ClearSearchThenOpen,             // очистить строку поиска и открыть запись
        AnnounceOnly                     // Только известить об успешной операции
    }
}
