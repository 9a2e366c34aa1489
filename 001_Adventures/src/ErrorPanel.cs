/*
 * A modal panel that shows an error message and its call stack, with one button to close the panel
 * and one to quit the application.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Cyrotor;

public class ErrorPanel : _ModalPanel
{
    public static ErrorPanel Instance;

    public AGEcontrol ErrorMessage;

    public AGEcontrolScrollView CallStackSW;

    public AGEcontrol CallStack;

    public AGEcontrolButton ContinueButton;

    public AGEcontrolButton ExitButton;

    public ErrorPanel()
    {
    }

    public override void Hide(bool instant)
    {
        base.Hide(instant);
    }

    public override void Load()
    {
        base.Load();
        ErrorPanel.Instance = this;
    }

    /// <summary>
    /// Fills both texts and scrolls the call stack back to the top before showing. For exceptions,
    /// backing out can no longer close the panel; other log types leave that setting as it was.
    /// </summary>
    public void NotifyError(string message, string callStack, LogType logType)
    {
        this.ErrorMessage.ForceText(message, null);
        this.CallStack.ForceText(callStack, null);
        this.CallStackSW.ResetUp();
        switch (logType)
        {
            case LogType.Exception:
                this.CanCloseWhenBacking = false;
                break;
        }
        this.Show(new object[0]);
    }

    public void OnOKCB(GameObject obj)
    {
        this.Hide(false);
    }

    public void OnQuitCB(GameObject obj)
    {
        UnityEngine.Application.Quit();
    }
}
