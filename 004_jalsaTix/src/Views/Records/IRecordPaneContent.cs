/*
 * Declares the members a record pane exposes so a hosting page can assign its host, drive view and
 * edit modes, reach its form view model, remove it, and react when it asks to close.
 */
using System;
using System.Threading.Tasks;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Records;

/// <summary>
/// 记录页面需要暴露给路由器（<see cref="RecordHubPage"/>）的能力。
/// </summary>
public interface IRecordPaneContent : IPaneView
{
    /// <summary>
    /// Settable, so the pane's host page is assigned from outside.
    /// </summary>
    Page Host { get; set; }

    bool IsEditMode { get; }

    IFormViewModel FormViewModel { get; }

    event EventHandler EditModeChanged;

    /// <summary>
    /// 详情页请求关闭自身。
    /// </summary>
    event EventHandler<bool> CloseRequested;

    void ToggleEdit();

    void EnterEditMode();

    void ReturnToViewMode();

    /// <summary>
    /// Asynchronous, so callers await its completion.
    /// </summary>
    Task RemoveAsync();

    /// <summary>是否参与编辑流程。</summary>
    bool SupportsEdit => true;

    /// <summary>在点"保存"之前确保所有未提交输入已读入 VM。</summary>
    void FlushPendingInput() { }
}
