/*
 * Runs the client's account flow as a state machine. Entering a showing state builds the matching
 * menu, and the menu's outcome starts a backend task. The task's result then does one of three
 * things: it returns to a showing state with a pending field error, it starts queue polling, or it
 * resets to None and ends the flow through ExitFlowCallback. Password login, registration and
 * reset share the pending error fields and the selected credentials, so a reopened screen shows
 * what was entered and why it failed. When the external auth service is active, StartLogin uses a
 * session-ticket login with limited retries instead of the login screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DarkConfig;
using Allera;
using VeldeNia.Common;

/// <summary>
/// Passed to the base class as the comparer for states. Equal values always give equal hashes
/// because the hash is the underlying integer.
/// </summary>
public class LoginStateEnumComparer : IEqualityComparer<LoginStateEnum>
{
    public bool Equals(LoginStateEnum a, LoginStateEnum b)
    {
        // Really that's all it is. There's no difference between 1 and 2.
        return a == b;
    }

    public int GetHashCode(LoginStateEnum obj)
    {
        // Raw enumerations are fine for a hash, as long as they're unique.
        return (int)obj;
    }
}

public class LoginStateMachine : SimpleStateMachine<LoginStateEnum>
{
    /// <summary>
    /// Only four states get enter handlers, and only WaitingInQueue gets an exit handler.
    /// WaitingForLogin, WaitingForRegister and WaitingForReset have no handlers and only mark that
    /// a backend task is running.
    /// </summary>
    public LoginStateMachine()
        : base(LoginStateEnum.None, new LoginStateEnumComparer())
    {
        AddOnEnter(LoginStateEnum.WaitingForExternalLogin, OnEnterExternalLogin);
        AddOnEnter(LoginStateEnum.ShowingLogin, OnEnterShowingLogin);
        AddOnEnter(LoginStateEnum.ShowingRegister, OnEnterShowingRegister);
        AddOnEnter(LoginStateEnum.ShowingReset, OnEnterShowingReset);
        AddOnExit(LoginStateEnum.WaitingInQueue, OnExitWaitingInQueue);

        // IsActive on this service chooses between the external-ticket path and the password path
        // in StartLogin, registration and queue polling.
        externalAuthService = new ExternalAuthServiceSteam();
    }

    public void StartLogin()
    {
        if (CommandLine.IsAutopilot)
        {
            // The autopilot runs its pre-login work first and is handed StartLoginNoAutopilot to
            // continue with.
            GameClient.Instance.autopilot.DoPreLoginStuff(StartLoginNoAutopilot);
        }
        else
        {
            StartLoginNoAutopilot();
        }
    }
    void StartLoginNoAutopilot()
    {
        if (externalAuthService.IsActive)
        {
            ChangeState(LoginStateEnum.WaitingForExternalLogin);
        }
        else
        {
            ChangeState(LoginStateEnum.ShowingLogin);
        }
    }

    void OnEnterShowingLogin()
    {
        string username;
        string password;

        // The autopilot's and the command line's credentials are tried until the service refuses
        // them; after that the menu shows why.
        if (GameClient.Instance.autopilot != null && nextErrorName == null)
        {
            username = null;
            password = null;
            if (GameClient.Instance.autopilot.TryLogin(ref username, ref password))
            {
                OnLoginResult(username, password, LoginOutcome.Success);
                return;
            }
        }

        if (nextErrorName == null && !string.IsNullOrEmpty(CommandLine.LoginAs) && !string.IsNullOrEmpty(CommandLine.Password))
        {
            OnLoginResult(CommandLine.LoginAs, CommandLine.Password, LoginOutcome.Success);
            return;
        }

        // The password is never read from prefs. It is only non-empty here when an earlier attempt
        // in this session left selectedPassword set.
        username = PlayerPrefsCache.Instance.GetString("RememberUsername", string.Empty);
        password = string.Empty;

        if (!string.IsNullOrEmpty(selectedDisplayName))
        {
            username = selectedDisplayName;
        }

        if (!string.IsNullOrEmpty(selectedPassword))
        {
            password = selectedPassword;
        }

        // Quickstart submits automatically only when both fields are filled. Given the line above,
        // that means a password entered earlier in this session.
        if (SBConfig.Instance.quickstart.shouldLogin && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {
            OnLoginResult(username, password, LoginOutcome.Success);
            return;
        }

        UGUIGenericLeftMenu genericMenu = PlayerHud.Instance.OpenScrollingMenuPrefab(PlayerHud.Instance.genericLeftMenuPrefab);
        loginController = UnityEngine.Object.Instantiate(PlayerHud.Instance.scrollingLoginPrefab);
        UGUILoginMenu login = loginController.GetComponent<UGUILoginMenu>();
        // The menu's outcome goes through OnLoginResult, the same path the automatic sources use.
        login.OnCompleted += OnLoginResult;
        login.Init(genericMenu.GetComponent<UGUIGenericLeftMenu>(), username, password);

        UICoreFocusManager.Instance.AddToNewLayerAndFocus(login.ControlGroup,false);

        if (nextErrorName != null)
        {
            login.ShowError(nextErrorName, nextErrorText);
            nextErrorName = null;
            nextErrorText = null;
        }
    }

    void OnEnterShowingRegister()
    {
        UGUIGenericLeftMenu genericMenu = PlayerHud.Instance.OpenScrollingMenuPrefab(PlayerHud.Instance.genericLeftMenuPrefab);
        loginController = UnityEngine.Object.Instantiate(PlayerHud.Instance.scrollingLoginRegisterPrefab);

        UGUILoginRegisterMenu register = loginController.GetComponent<UGUILoginRegisterMenu>();
        register.OnCompleted += OnRegisterResult;
        // Under external auth the register menu gets no link back to the login screen, because
        // that flow never shows the login screen.
        UGUILoginRegisterMenu.Navigation navigationMask = UGUILoginRegisterMenu.Navigation.ShowLogin;
        if (externalAuthService.IsActive)
        {
            navigationMask = UGUILoginRegisterMenu.Navigation.None;
        }
        register.Init(genericMenu.GetComponent<UGUIGenericLeftMenu>(), selectedEmail, selectedDisplayName, selectedPassword, selectedPortrait, navigationMask);

        UICoreFocusManager.Instance.AddToNewLayerAndFocus(register.ControlGroup,false);
        if (externalAuthService.IsActive)
        {
            // Cancel is hidden under external auth, since Cancel or NeedsLogin there quits the
            // application in OnRegisterResult.
            register.HideCancelButton();
        }

        if(nextErrorName != null)
        {
            register.ShowError(nextErrorName, nextErrorText);
            nextErrorName = null;
            nextErrorText = null;
        }
    }

    void OnEnterShowingReset()
    {
        UGUIGenericLeftMenu genericMenu = PlayerHud.Instance.OpenScrollingMenuPrefab(PlayerHud.Instance.genericLeftMenuPrefab);
        loginController = UnityEngine.Object.Instantiate(PlayerHud.Instance.scrollingLoginResetPrefab);
        UGUILoginResetMenu reset = loginController.GetComponent<UGUILoginResetMenu>();
        reset.OnCompleted += OnResetResult;
        reset.Init(genericMenu.GetComponent<UGUIGenericLeftMenu>());

        UICoreFocusManager.Instance.AddToNewLayerAndFocus(reset.ControlGroup,false);
        if (nextErrorName != null)
        {
            reset.ShowError(nextErrorName, nextErrorText);
            nextErrorName = null;
            nextErrorText = null;
        }
    }

    void OnLoginResult(string username, string password, LoginOutcome result)
    {
        // Only the password length is logged, with -1 for null.
        Jot.Out("OnLoginResult", username, "pwlen", password == null ? -1 : password.Length);

        switch (result)
        {
            case LoginOutcome.Cancel:
                // Cancel resets to None and calls ExitFlowCallback with nulls and GeneralID.None,
                // which tells the caller the flow was abandoned.
                ChangeState(LoginStateEnum.None);
                ExitFlowCallback(null, null, GeneralID.None, null);
                break;
            case LoginOutcome.NeedsRegistration:
                ChangeState(LoginStateEnum.ShowingRegister);
                break;
            case LoginOutcome.NeedsReset:
                ChangeState(LoginStateEnum.ShowingReset);
                break;
            // Success and any other outcome store the credentials, so a failed attempt can refill
            // the menu, and then start the backend login while the state sits in WaitingForLogin.
            default:
                selectedDisplayName = username;
                selectedPassword = password;
                // Read in OnLoginSuccess to log the total login time. realtimeSinceStartup is not
                // affected by the game's time scale.
                loginStartTime = Time.realtimeSinceStartup;
                ChangeState(LoginStateEnum.WaitingForLogin);

                // Kick off login process
                var loginTask = GameClient.Instance.Persist.backendClient.Login(username,password);
                loginTask.OnComplete += t => {OnLoginComplete(loginTask);};
                break;
        }
    }

    /// <summary>
    /// Both the direct login and the queue re-check in Login mode end here. A fault, a queue token
    /// or an account each take a different branch.
    /// </summary>
    void OnLoginComplete(UTask<AccountOrQueueToken> task)
    {
        if (task.IsFaulted)
        {
            OnLoginFailed(task);
        }
        else
        {
            var result = task.Result;
            if(result.IsQueueToken)
                HandleQueueToken(result.QueueToken,LoginQueueMode.Login);
            else
                OnLoginSuccess(result.Account);
        }
    }

    /// <summary>
    /// Error codes are tested in order and the first match wins. Each one chooses a menu field and
    /// a localized message, which become the pending error for the login screen entered at the end.
    /// </summary>
    void OnLoginFailed(UTask<AccountOrQueueToken> task)
    {
        // A fault of any other type gives a null error and is shown as an unknown error.
        Backend.AlleraException error = task.Fault as Backend.AlleraException;

        string propName = null;
        string propValue = null;

        if (error == null)
        {
            Jot.Error("Login error:", task.Fault);
            propName = "username";
            propValue = TextMachine.GetUI("login_unknown_error");
        }
        else if (error.Contains("password_wrong"))
        {
            propName = "password";
            propValue = TextMachine.GetUI("login_error_wrong_password");
        }
        else if(error.Contains("service_unavailable"))
        {
            // Here both values stay null. The re-entered login screen therefore shows no field
            // error, and it tries the autopilot and command-line credentials again as it would on
            // a fresh entry.
            PlayerHud.Instance.ShowErrorDialog("error_dialog_maintenance");
        }
        else if(error.Contains("password_invalid"))
        {
            propName = "password";
            propValue = TextMachine.GetUI("login_error_invalid_password");
        }
        else if(error.Contains("username_invalid"))
        {
            propName = "username";
            propValue = TextMachine.GetUI("login_error_invalid_username");
        }
        else if(error.Contains("username_profanity"))
        {
            propName = "username";
            propValue = TextMachine.GetUI("login_error_proscribed");
        }
        else if(error.Contains("user_missing"))
        {
            propName = "username";
            propValue = TextMachine.GetUI("login_error_account_not_found");
        }
        else if(error.Contains("user_banned"))
        {
            propName = "username";
            propValue = TextMachine.GetUI("login_error_account_banned");
        }
        else
        {
            Jot.Error("Login error:", error);
            propName = "username";
            propValue = TextMachine.GetUI("login_unknown_error");
        }

        nextErrorName = propName;
        nextErrorText = propValue;
        ChangeState(LoginStateEnum.ShowingLogin);
    }

    void OnLoginSuccess(Account account)
    {
        float loginTime = Time.realtimeSinceStartup - loginStartTime;
        Jot.Out("Total login time", loginTime);

        if (GameClient.Instance.autopilot == null)
        {
            // The username is remembered only for a person logging in, not for an autopilot run.
            // Any stored password key is removed either way.
            PlayerPrefsCache.Instance.SetString("RememberUsername", selectedDisplayName);
            PlayerPrefsCache.Instance.DeleteKey("RememberPassword");
            PlayerPrefsCache.Instance.Save();
        }

        string sessionTicket = account.SessionTicket;
        
        // The state is reset to None before the callback, so the callback sees an idle machine.
        ChangeState(LoginStateEnum.None);
        ExitFlowCallback(sessionTicket, selectedDisplayName, account.UserId, account.NexusServers);
    }

    void HandleQueueToken(QueueToken token, LoginQueueMode queueMode)
    {
        // The token is kept so that others can read the current queue position.
        CurrentQueueToken = token;
        // The state changes only if it is not already WaitingInQueue, so a repeated token during
        // polling keeps the state and does not run the exit handler.
        if(CurrentState != LoginStateEnum.WaitingInQueue)
            ChangeState(LoginStateEnum.WaitingInQueue);
        Jot.Out("Received a queue token with position", token.QueuePosition, "so checking again at", token.CheckAgainAt, "for mode", queueMode);
        if(LoginQueueUpdate != null) LoginQueueUpdate(token);

        // The previous check coroutine is stopped, so at most one queue check is pending at a
        // time.
        if(coroWaitForQueueCheckHandle != null)
        {
            GameClient.Instance.StopCoroutine(coroWaitForQueueCheckHandle);
            coroWaitForQueueCheckHandle = null;
        }
        coroWaitForQueueCheckHandle = GameClient.Instance.StartCoroutine(CoroWaitForQueueCheck(token,queueMode));
    }

    /// <summary>
    /// Leaving the queue for any reason stops polling. The listener then gets null, which marks the
    /// end of the queue.
    /// </summary>
    void OnExitWaitingInQueue()
    {
        if(coroWaitForQueueCheckHandle != null)
        {
            GameClient.Instance.StopCoroutine(coroWaitForQueueCheckHandle);
            coroWaitForQueueCheckHandle = null;
        }
        if(LoginQueueUpdate != null) LoginQueueUpdate(null);
    }

    /// <summary>
    /// WaitUntil re-checks the time once per frame until CheckAgainAt passes, and then sends one
    /// QueueCheck. Example: a token due in 30 s leads to one request after about 30 s. If that
    /// request returns another token, HandleQueueToken starts a new wait. Under an active external
    /// service, Registration mode is routed to the external handler because that signup is tied to
    /// a session ticket.
    /// </summary>
    IEnumerator CoroWaitForQueueCheck(QueueToken token, LoginQueueMode queueMode)
    {
        yield return new WaitUntil(() => (DateTime.UtcNow >= token.CheckAgainAt));
        Jot.Out("Checking for a queue token update now");

        UTask<AccountOrQueueToken> queueCheckTask = GameClient.Instance.Persist.backendClient.QueueCheck(token);
        queueCheckTask.OnComplete += t => {
            switch(queueMode)
            {
                case LoginQueueMode.Login:
                    OnLoginComplete(queueCheckTask);
                    break;
                case LoginQueueMode.LoginExternalAuth:
                    OnExternalLoginComplete(queueCheckTask);
                    break;
                case LoginQueueMode.Registration:
                    if(externalAuthService.IsActive)
                        OnExternalLoginComplete(queueCheckTask);
                    else
                        OnLoginComplete(queueCheckTask);
                    break;
            }
        };
    }



    void OnRegisterResult(string email, string username, string password, string portraitInfo, RegisterOutcome result)
    {
        switch (result)
        {
            // Under external auth there is no login screen to fall back to, so leaving
            // registration quits the application.
            case RegisterOutcome.Cancel:
            case RegisterOutcome.NeedsLogin:
                if( externalAuthService.IsActive )
                    UnityEngine.Application.Quit(); // Quit app here.
                else
                    ChangeState(LoginStateEnum.ShowingLogin);
                break;
            default:
                selectedDisplayName = username;
                selectedPassword = password;
                selectedEmail = email;
                selectedPortrait = portraitInfo;
                // Under external auth a fresh session ticket is fetched first and sent with its
                // name. If the ticket fetch fails, the register screen reopens without setting an
                // error message.
                if (externalAuthService.IsActive)
                {
                    UTask<string> sessionTicketTask = externalAuthService.GetSessionTicket();
                    sessionTicketTask.OnComplete += (_) => {
                        if( sessionTicketTask.IsFaulted)
                        {
                            ChangeState(LoginStateEnum.ShowingRegister);
                        }
                        else
                        {
                            var signupTask = GameClient.Instance.Persist.backendClient.Signup(username, password, email, externalAuthService.GetSessionTicketName(), sessionTicketTask.Result);
                            signupTask.OnComplete += t => {OnRegisterComplete(signupTask);};
                        }
                    };
                }
                else
                {
                    // Kick off signup process
                    var signupTask = GameClient.Instance.Persist.backendClient.Signup(username,password,email,null,null);
                    signupTask.OnComplete += t => {OnRegisterComplete(signupTask);};
                }
                // This state is set right away on both paths, before either backend task has
                // finished.
                ChangeState(LoginStateEnum.WaitingForRegister);

                // The portrait is parsed when the welcome message arrives, so the latest
                // selectedPortrait is the one sent to the server.
                GameClient.Instance.OnWelcomeMessageReceived += ((record) =>{
                    Portrait portrait = Portrait.FromString(selectedPortrait);
                    GameClient.Instance.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerReceivePortrait(portrait));
                });
                break;
        }
    }

    /// <summary>
    /// Besides the register menu, the auto-filled signup in OnExternalLoginFailed also ends here.
    /// Queue tokens in Registration mode come back through the queue check.
    /// </summary>
    void OnRegisterComplete(UTask<AccountOrQueueToken> task)
    {
        if (task.IsFaulted)
        {
            OnRegisterFailed(task);
        }
        else
        {
            var result = task.Result;
            if(result.IsQueueToken)
                HandleQueueToken(result.QueueToken,LoginQueueMode.Registration);
            else
                OnRegisterSuccess(result.Account);
        }
    }

    void OnRegisterFailed(UTask<AccountOrQueueToken> task)
    {
        Backend.AlleraException error = task.Fault as Backend.AlleraException;
        HandleRegisterError(error);
    }

    void OnRegisterSuccess(Account account)
    {
        // Save login credentials for future use
        PlayerPrefsCache.Instance.SetString("RememberUsername", selectedDisplayName);
        PlayerPrefsCache.Instance.DeleteKey("RememberPassword");
        PlayerPrefsCache.Instance.Save();

        // The username the server returns replaces the one that was entered. The ticket and id are
        // kept for the exit callback.
        currentSessionTicket = account.SessionTicket;
        selectedDisplayName = account.Username;
        currentAccountId = account.UserId;
       
        // The coroutine runs on GameClient.Instance, so the resend still happens about 5 s later,
        // after this flow has already ended.
        GameClient.Instance.StartCoroutine(CoroResendEmailVerification());
        ChangeState(LoginStateEnum.None);

        ExitFlowCallback(currentSessionTicket, selectedDisplayName, currentAccountId, account.NexusServers);
    }

    IEnumerator CoroResendEmailVerification()
    {
        yield return new WaitForSeconds(5f); //Wait for a few seconds before sending out the email incase they forget their password
        GameClient.Instance.Persist.backendClient.ResendEmailVerificationKey();
    }

    void HandleRegisterError(Backend.AlleraException error)
    {
        // A null error covers any fault that is not a backend exception. It shows a generic error
        // on the email field.
        if (error == null)
        {
            Jot.Warn("Playfab error is null", error);
            nextErrorName = "email";
            nextErrorText = TextMachine.GetUI("login_unknown_error");
            ChangeState(LoginStateEnum.ShowingRegister);
            return;
        }

        string propName = null;
        string propValue = null;
        // Checks run in order and the first match wins. The specific username codes are tested
        // before the broader "Username" so that they keep their own messages.
        if (error.Contains("Password"))
        {
            propName = "password";
            propValue = TextMachine.GetUI("login_error_invalid_password");
        }
        else if (error.Contains("username_profanity"))
        {
            propName = "username";
            propValue = TextMachine.GetUI("login_error_proscribed");
        }
        else if (error.Contains("username_duplicate"))
        {
            propName = "username";
            propValue = TextMachine.GetUI("login_error_duplicate_username");
        }
        else if (error.Contains("Username"))
        {
            propName = "username";
            propValue = TextMachine.GetUI("login_error_invalid_username");
        }
        else if (error.Contains("InvalidParams"))
        {
            Jot.Warn("Error code of InvalidParams", error);
            propName = "username";
            propValue = TextMachine.GetUI("login_error_unspecified");
        }
        else if (error.Contains("email_duplicate"))
        {
            propName = "email";
            propValue = TextMachine.GetUI("login_error_duplicate_email");
        }
        else
        {
            Jot.Out("Unknown backend error", error);
            propName = "email";
            propValue = TextMachine.GetUI("login_unknown_error");
        }

        nextErrorName = propName;
        nextErrorText = propValue;
        ChangeState(LoginStateEnum.ShowingRegister);
    }

    /// <summary>
    /// Static, so the saved login can be cleared without an instance. The username is set to empty,
    /// and the password key is deleted.
    /// </summary>
    public static void ClearSavedLogin()
    {
        PlayerPrefsCache.Instance.SetString("RememberUsername", string.Empty);
        PlayerPrefsCache.Instance.DeleteKey("RememberPassword");
        PlayerPrefsCache.Instance.Save();
    }

    #region password reset
    void OnResetResult(string username, ResetOutcome result)
    {
        switch (result)
        {
            // Sends a recovery request for the entered name and waits in WaitingForReset. Back and
            // register choices only change the screen.
            case ResetOutcome.Success:
                UTask passwordTask = GameClient.Instance.Persist.backendClient.SendAccountRecoveryUsername(username);
                passwordTask.OnComplete += OnPasswordResetComplete;
                ChangeState(LoginStateEnum.WaitingForReset);
                break;
            case ResetOutcome.NeedsRegister:
                ChangeState(LoginStateEnum.ShowingRegister);
                break;
            case ResetOutcome.Cancel:
                ChangeState(LoginStateEnum.ShowingLogin);
                break;
        }
    }

    void OnPasswordResetComplete(UTask task)
    {
        // Every failure puts its message on the email field and reopens the reset screen. The
        // final fallback is a fixed English string, not a localized one.
        if (task.IsFaulted)
        {
            // Error!
            Backend.AlleraException error = task.Fault as Backend.AlleraException;
            if ((error != null) && error.Contains("InvalidParams"))
            {
                nextErrorName = "email";
                nextErrorText = TextMachine.GetUI("login_error_valid_email_address");
            }
            else if((error != null) && error.Contains("AccountNotFound"))
            {
                nextErrorName = "email";
                nextErrorText = TextMachine.GetUI("login_error_account_not_found");
            }
            else
            {
                nextErrorName = "email";
                nextErrorText = "Unknown error.";
            }
            
            ChangeState(LoginStateEnum.ShowingReset);
        }
        else
        {
            ChangeState(LoginStateEnum.ShowingLogin);
        }
    }

    #endregion

    void OnEnterExternalLogin()
    {
        // Each call resets the budget to four, and that includes the direct calls from
        // OnExternalLoginFailed. Example: four backend faults in a row with no recognized code
        // lower the count 4→3→2→1→0, and the fourth fault shows the connection-failure dialog.
        loginTriesRemaining = 4;
        TryExternalLogin();
    }

    void TryExternalLogin()
    {
        // The ticket name is taken at once and is the one used for this attempt's backend call.
        UTask<string> ticketTask = externalAuthService.GetSessionTicket();
        var externalAuthTicketName = externalAuthService.GetSessionTicketName();
        Jot.Out("Showing external login", externalAuthTicketName, loginTriesRemaining, "tries remaining");

        ticketTask.OnComplete += (_) => {
            if (ticketTask.IsFaulted)
            {
                loginTriesRemaining--;
                OnExternalLoginFailed(ticketTask);
            }
            else
            {
                var loginTask = GameClient.Instance.Persist.backendClient.LoginExternalAuth(externalAuthTicketName, ticketTask.Result);
                loginTask.OnComplete += t => {OnExternalLoginComplete(loginTask);};
            }
        };
    }
    /// <summary>
    /// Both the ticket login and the queue check in LoginExternalAuth mode end here.
    /// </summary>
    void OnExternalLoginComplete(UTask<AccountOrQueueToken> task)
    {
        // Decremented after a backend response; a ticket failure uses up a try before it reaches
        // OnExternalLoginFailed.
        loginTriesRemaining--;

        if (task.IsFaulted)
        {
            OnExternalLoginFailed(task);
        }
        else
        {
            var result = task.Result;
            if(result.IsQueueToken)
                HandleQueueToken(result.QueueToken,LoginQueueMode.LoginExternalAuth);
            else
                OnExternalLoginSuccess(result.Account);
        }
    }
    void OnExternalLoginFailed(UTask task)
    {
        Backend.AlleraException error = (task.Fault as Backend.AlleraException);
        Backend.AlleraException unknownAccount = error;
        Jot.Out("External auth Login Failed", task.Fault, task.Fault.GetType());

        // user_missing is tested first. It means the external account is valid but has no game
        // account yet, so the player's external name is fetched and becomes the display name if
        // the fetch succeeds.
        if (unknownAccount != null)
        {
            if (unknownAccount.Contains("user_missing"))
            {
                Jot.Out("External account ok but there is no allera account yet");
                UTask<string> tName = externalAuthService.GetPlayerName();
                tName.OnComplete += (_) => {
                    if (!tName.IsFaulted)
                    {
                        selectedDisplayName = tName.Result;
                    }
                    // With auto-fill, a new ticket plus the email and password come from the
                    // service and are sent straight to signup. A ticket failure restarts external
                    // login with a fresh budget. An email fetch failure falls back to the register
                    // screen.
                    if (externalAuthService.IsAutoFillingRegistration())
                    {
                        string externalAuthTicketName = externalAuthService.GetSessionTicketName();
                        UTask<string> ticketTask = externalAuthService.GetSessionTicket();
                        ticketTask.OnComplete += (_1) => {
                            if (ticketTask.IsFaulted)
                            {
                                OnEnterExternalLogin();
                            }
                            else
                            {
                                UTask<Tup<string, string>> tMailPass = externalAuthService.GetEmailAndPassword();
                                tMailPass.OnComplete += (__) => {
                                    if (tMailPass.IsFaulted)
                                    {
                                        ChangeState(LoginStateEnum.ShowingRegister);
                                    }
                                    else
                                    {
                                        selectedEmail = tMailPass.Result.Item1;
                                        selectedPassword = tMailPass.Result.Item2;

                                        var t = GameClient.Instance.Persist.backendClient.Signup(selectedDisplayName, selectedPassword, selectedEmail, externalAuthTicketName, ticketTask.Result);
                                        t.OnComplete += (___) => {OnRegisterComplete(t);};
                                        ChangeState(LoginStateEnum.WaitingForRegister);
                                    }
                                };
                            }
                        };
                    }
                    else
                    {
                        ChangeState(LoginStateEnum.ShowingRegister);
                    }
                };
                return;
            }
            else if (unknownAccount.Contains("steam_auth_failed")) //Might need to extend this to other external logins
            {
                Jot.Out("Steam login invalid");
                OnEnterExternalLogin();
                return;
            }
            else if (unknownAccount.Contains("banned"))
            {
                Jot.Warn("Account banned:", unknownAccount);
                PlayerHud.Instance.ShowBannedNotification();
                return;
            }
        }
        // Faults that are not backend exceptions, and codes not matched above, reach the retry
        // below.
        Jot.Warn("Login failed, reason:", task.Fault);


        if (loginTriesRemaining > 0)
        {
            // Another try starts after a 0.75 s delay while tries remain.
            GameClient.Instance.Delay(0.75f, () => {
                TryExternalLogin();
            });
        }
        else
        {
            Jot.Out("Failed to login multiple times. We stop now.");
            PlayerHud.Instance.ShowErrorDialog("error_dialog_connection_failure");
        }
    }

    void OnExternalLoginSuccess(Account account)
    {
        // The name task is only logged here. The username used afterwards comes from the account.
        UTask<string> tName = externalAuthService.GetPlayerName();
        Jot.Out("External auth Login Succeeded", tName, account.UserId);

        currentAccountId = account.UserId;
        currentSessionTicket = account.SessionTicket;

        OnGetAccountInfoForExternal(account);
    }   

    void OnGetAccountInfoForExternal(Account account)
    {
        // Grab the username to pass to the game client
        string username = account.Username;

        // It's possible that the account you have logged in as doesn't have a displayname yet. In that case,
        //  we want to force it into registration mode to get one attached
        if (string.IsNullOrEmpty(username))
        {
            ChangeState(LoginStateEnum.ShowingRegister);
        }
        else
        {
            Jot.Out("GetAccountInfo succeeded", username, currentAccountId);

            ChangeState(LoginStateEnum.None);
            ExitFlowCallback(currentSessionTicket, username, currentAccountId, account.NexusServers);
        }
    }
    
    /// <summary>
    /// Receives the session ticket, display name, account id and server list, or nulls and
    /// GeneralID.None on cancel. It is called without a null check, so it must be set before any
    /// flow can finish.
    /// </summary>
    public System.Action<string, string, GeneralID, List<ServerHost>> ExitFlowCallback;
    /// <summary>
    /// Optional, since it is null-checked before each call. It gets each queue token, then null
    /// when the queue state is left.
    /// </summary>
    public System.Action<QueueToken> LoginQueueUpdate;
    /// <summary>
    /// Holds the last token received. It is not cleared when the queue state is left.
    /// </summary>
    public QueueToken CurrentQueueToken;

    Coroutine coroWaitForQueueCheckHandle;
    int loginTriesRemaining;
    /// <summary>
    /// The pending field name and message. The next Showing* enter handler shows them once and then
    /// clears them.
    /// </summary>
    string nextErrorName;
    string nextErrorText;
    GameObject loginController;
    float loginStartTime;
    string currentSessionTicket = string.Empty;
    GeneralID currentAccountId = GeneralID.None;
    /// <summary>
    /// The values entered most recently. They carry between login, register and reset screens to
    /// prefill them, and they also serve as the credentials for auto-submit and signup.
    /// </summary>
    string selectedDisplayName = string.Empty;
    string selectedPassword = string.Empty;
    string selectedEmail = string.Empty;
    string selectedPortrait = string.Empty;
    IExternalAuthService externalAuthService;



}
