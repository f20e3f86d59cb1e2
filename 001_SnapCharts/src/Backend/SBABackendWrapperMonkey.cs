/*
 * Wraps another SBABackend and adds random failures, delays and timeouts to its calls, so callers
 * can be tested against an unreliable backend. Each task call first rolls FailedByChance. On a
 * hit, the inner backend is never called and a new task faults after a delay. Otherwise the inner
 * task goes through DelayTask, which holds its outcome for a random time and, for typed tasks, may
 * replace it with a 504 or 408 error. Delays run as coroutines on a hidden object that Setup
 * creates; without that object they run inline. A shared BackendMonkeyController can override the
 * chances at runtime, and config, setup and id calls pass straight through.
 */
using System;
using System.Collections.Generic;
using VeldeNia;
using VeldeNia.Common;
using Allera;

namespace Backend
{
    /// <summary>
    /// The public fields below are read on every call, so a change takes effect from the next
    /// request onward.
    /// </summary>
    public class SBABackendWrapperMonkey : SBABackend
    {
        /// <summary>
        /// This component exists only to host the coroutines started by Delay. Running counts the
        /// delays currently waiting: CoDelay raises it before the wait and lowers it afterwards.
        /// </summary>
        class CoroutineContext : UnityEngine.MonoBehaviour
        {
            public int Running;
        }

        /// <summary>
        /// This scene component's values replace the wrapper's chances only while IsOverrideActive
        /// is set. Its static Instance is shared by every wrapper, so one toggle affects all of
        /// them.
        /// </summary>
        public class BackendMonkeyController : UnityEngine.MonoBehaviour
        {
            /// <summary>
            /// Setting this forces both chance properties below to 1, whatever the override sliders
            /// hold.
            /// </summary>
            public bool IsOffline;
            [UnityEngine.Range(0.0f, 1.0f)]
            public float FailOverride;
            [UnityEngine.Range(0.0f, 1.0f)]
            public float ReturnTimeoutOverride;
            public bool IsOverrideActive;
            /// <summary>
            /// Awake sets this, so it points to the most recently awakened controller. The wrapper
            /// constructor checks it so that it does not create a second controller object.
            /// </summary>
            public static BackendMonkeyController Instance;

            void Awake()
            {
                Instance = this;
            }

            /// <summary>
            /// The value is 1 when offline and FailOverride otherwise. FailedByChance reads it only
            /// while the override is active.
            /// </summary>
            public float FailChance
            {
                get
                {
                    if (IsOffline)
                        return 1f;
                    return FailOverride;
                }
            }
            public float ReturnTimeoutChance
            {
                get
                {
                    if (IsOffline)
                        return 1f;
                    return ReturnTimeoutOverride;
                }
            }
        }

        /// <summary>
        /// This stays null until Setup runs in play mode. While it is null, Delay runs actions
        /// immediately.
        /// </summary>
        CoroutineContext coroutineContext;

        readonly SBABackend backend;
        /// <summary>
        /// When this is false, Delay runs actions synchronously even if a coroutine context exists.
        /// </summary>
        public bool IsDelayed = true;

        /// <summary>
        /// These are the bounds of the random delay, in milliseconds. Unity's integer Random.Range
        /// excludes its maximum, so the defaults give delays of 10 to 999 ms.
        /// </summary>
        public int DelayMinMs = 10;
        public int DelayMaxMs = 1000;
        /// <summary>
        /// These are per-call probabilities from 0 to 1, compared against Random.value. A value of
        /// 0.1 means about one call in ten is failed before it reaches the inner backend.
        /// </summary>
        public float FailChance = 0.1f;
        public float ReturnTimeoutChance = 0.1f;

        public SBABackendWrapperMonkey(SBABackend backend, float failChance, int minDelayMs, int maxDelayMs, float returnTimeoutCance)
        {
            this.backend = backend;
            this.FailChance = failChance;
            this.ReturnTimeoutChance = returnTimeoutCance;
            this.DelayMinMs = minDelayMs;
            this.DelayMaxMs = maxDelayMs;

            // This creates the shared controller once, on a DontSave object marked
            // DontDestroyOnLoad so it survives scene loads. AddComponent runs Awake, which fills
            // Instance. Only FailOverride is seeded from the arguments, and the override stays off
            // until IsOverrideActive is set.
            if (BackendMonkeyController.Instance == null)
            {
                var controllerObject = new UnityEngine.GameObject("BackendMonkeyController");
                controllerObject.hideFlags = UnityEngine.HideFlags.DontSave;
                UnityEngine.GameObject.DontDestroyOnLoad(controllerObject);
                var controller = controllerObject.AddComponent<BackendMonkeyController>();
                controller.FailOverride = failChance;
                controller.IsOffline = false;
            }
        }

        /// <summary>
        /// Decides whether a completed typed task is replaced by a timeout error. It uses
        /// ReturnTimeoutChance, or the controller's value while the override is active (1 when
        /// offline). The log shows the chance as a whole percent, so 0.1 appears as 10%.
        /// </summary>
        bool ReturnTimeoutByChance()
        {
            var failChance = this.ReturnTimeoutChance;
            if (BackendMonkeyController.Instance != null && BackendMonkeyController.Instance.IsOverrideActive)
            {
                failChance = BackendMonkeyController.Instance.ReturnTimeoutChance;
            }
            var b = UnityEngine.Random.value < (failChance);
            if (b)
            {
                UnityEngine.Debug.LogWarningFormat("Enforced a timeout on return. A monkey clogged the wires. This is to test and ensure that the game works correct if the backend fails. Current fail probabilty is {0:0.}%.", failChance * 100f);
            }
            return b;
        }
        /// <summary>
        /// Runs the same roll as ReturnTimeoutByChance, but against FailChance. Callers roll it
        /// before touching the inner backend, so a hit means the real request is never sent.
        /// </summary>
        bool FailedByChance()
        {
            var failChance = this.FailChance;
            if (BackendMonkeyController.Instance != null && BackendMonkeyController.Instance.IsOverrideActive)
            {
                failChance = BackendMonkeyController.Instance.FailChance;
            }
            var b = UnityEngine.Random.value < (failChance);
            if (b)
            {
                UnityEngine.Debug.LogWarningFormat("Enforced a failure. A monkey clogged the wires. This is to test and ensure that the game works correct if the backend fails. Current fail probabilty is {0:0.}%.", failChance * 100f);
            }
            return b;
        }

        /// <summary>
        /// Wraps text in an AlleraException whose Errors list holds that same text.
        /// </summary>
        AlleraException Error(string text)
        {
            var exception = new AlleraException(text);
            exception.Errors = new List<string>{text};
            return exception;
        }

        /// <summary>
        /// The untyped form only delays, passing a fault from the inner task on and otherwise
        /// completing with a null result; no timeout is rolled.
        /// </summary>
        UTask DelayTask(UTask task)
        {
            // ret is completed only from inside the delayed callback, which runs after the inner
            // task reports completion.
            var ret = new UTask<object>();
            task.OnComplete += (_) =>
            {
                Delay(() =>
                {
                    if (task.IsFaulted)
                    {
                        ret.CompleteFault(task.Fault);
                        return;
                    }
                    ret.CompleteResult(null);
                });
            };
            return ret;
        }

        /// <summary>
        /// This is the typed form. After the inner task completes and a random delay passes, it
        /// rolls ReturnTimeoutByChance. On a hit, the real outcome is thrown away, whether success
        /// or fault, and after a second delay the task faults with a 504 or 408 Rest.Error at even
        /// odds. Otherwise the inner fault or result is passed on unchanged. With bounds of 10 and
        /// 1000 ms, a timed-out call can finish up to about two seconds after the inner task.
        /// </summary>
        UTask<T> DelayTask<T>(UTask<T> task)
        {
            var ret = new UTask<T>();
            task.OnComplete += (_) =>
            {
                Delay(() =>
                {
                    if (ReturnTimeoutByChance())
                    {
                        // This is a second delay, so a simulated timeout arrives later than a
                        // normal reply would.
                        Delay(() =>
                        {
                            if (UnityEngine.Random.value < 0.5f)
                            {
                                ret.CompleteFault(new Rest.Error(504, "Gateway Timeout", "Gateway Timeout"));
                            }
                            else
                            {
                                ret.CompleteFault(new Rest.Error(408, "Request Timeout", "Request Timeout"));
                            }
                        });
                        return;
                    }

                    if (task.IsFaulted)
                    {
                        ret.CompleteFault(task.Fault);
                        return;
                    }
                    ret.CompleteResult(task.Result);
                });
            };
            return ret;
        }
        /// <summary>
        /// Login follows the pattern the other task overrides use. It logs, rolls FailedByChance,
        /// and on a hit returns a task faulted after a delay with the monkey AlleraException,
        /// instead of calling the inner backend.
        /// </summary>
        public override UTask<AccountOrQueueToken> Login(string username, string password)
        {
            Jot.Msg("backendmonkey", "Login", username);
            if (FailedByChance())
            {
                var ret = new UTask<AccountOrQueueToken>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.Login(username, password));
        }
        public override UTask<AccountOrQueueToken> LoginExternalAuth(string externalAuthName, string externalAuthTicket)
        {
          Jot.Msg("backendmonkey", "LoginExternalAuth", externalAuthName, externalAuthTicket);
          if (FailedByChance())
          {
            var ret = new UTask<AccountOrQueueToken>();
            Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
            return ret;
          }
          return DelayTask(backend.LoginExternalAuth(externalAuthName, externalAuthTicket));
        }
        public override UTask<AccountOrQueueToken> QueueCheck(QueueToken token)
        {
            Jot.Msg("backendmonkey", "QueueCheck", token.QueueId, token.QueuePosition);
            if (FailedByChance())
            {
                var ret = new UTask<AccountOrQueueToken>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.QueueCheck(token));
        }
        /// <summary>
        /// This call never rolls a failure and uses the untyped DelayTask, so it is only delayed
        /// and never gets a simulated timeout.
        /// </summary>
        public override UTask IsReachable()
        {
            return DelayTask(backend.IsReachable());
        }
        /// <summary>
        /// Untyped calls go through the untyped DelayTask. Apart from the up-front failure roll
        /// they are only delayed, and a successful inner task completes with a null result.
        /// </summary>
        public override UTask ResendEmailVerificationKey()
        {
            Jot.Msg("backendmonkey", "ResendEmailVerificationKey");
            if (FailedByChance())
            {
                var ret = new UTask<object>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.ResendEmailVerificationKey());
        }

        public override UTask ChangeEmail(string email)
        {
            Jot.Msg("backendmonkey", "ChangeEmail", email);
            if (FailedByChance())
            {
                var ret = new UTask<object>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.ChangeEmail(email));
        }

        /// <summary>
        /// The calls from here through GetUserServer skip the Jot log line but keep the same
        /// fail-then-delay handling.
        /// </summary>
        public override UTask<Account> GetSelf()
        {
            if (FailedByChance())
            {
                var ret = new UTask<Account>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.GetSelf());
        }
        public override UTask<Account> GetSessionAccount(string sessionTicket)
        {
            if (FailedByChance())
            {
                var ret = new UTask<Account>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.GetSessionAccount(sessionTicket));
        }
        public override UTask<ServerHost> StartServer(ServerStartInfo info)
        {
            if (FailedByChance())
            {
                var ret = new UTask<ServerHost>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.StartServer(info));
        }
        public override UTask<List<Character>> GetCharacters(GeneralID accountId, string sessionTicket)
        {
            if (FailedByChance())
            {
                var ret = new UTask<List<Character>>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.GetCharacters(accountId, sessionTicket));
        }
        public override UTask SaveCharacter(GeneralID accountId, string sessionTicket, Character character)
        {
            if (FailedByChance())
            {
                var ret = new UTask<object>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.SaveCharacter(accountId, sessionTicket, character));
        }
        public override UTask DeleteCharacter(GeneralID accountId, string sessionTicket, string characterId)
        {
            if (FailedByChance())
            {
                var ret = new UTask<object>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.DeleteCharacter(accountId, sessionTicket, characterId));
        }
        public override UTask<List<Allera.Item>> GetUserInventory(GeneralID accountId, string sessionTicket)
        {
            if (FailedByChance())
            {
                var ret = new UTask<List<Allera.Item>>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.GetUserInventory(accountId, sessionTicket));
        }
        public override UTask GiveUserItem(GeneralID accountId, string sessionTicket, Allera.Item item, string reason)
        {
            if (FailedByChance())
            {
                var ret = new UTask<object>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.GiveUserItem(accountId, sessionTicket, item, reason));
        }
        public override UTask UpdateProc(ServerHost host, List<GeneralID> userIds)
        {
            if (FailedByChance())
            {
                var ret = new UTask<object>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.UpdateProc(host, userIds));
        }
        public override UTask<Account> GetUserServer(GeneralID userId)
        {
            if (FailedByChance())
            {
                var ret = new UTask<Account>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.GetUserServer(userId));
        }
        public override UTask<string> GetRegionByIp(string ip)
        {
            Jot.Msg("backendmonkey", "GetRegionByIp", ip);
            if (FailedByChance())
            {
                var ret = new UTask<string>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.GetRegionByIp(ip));
        }

        public override UTask<string> GetMyRegion()
        {
            Jot.Msg("backendmonkey", "GetMyRegion");
            if (FailedByChance())
            {
                var ret = new UTask<string>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.GetMyRegion());
        }
        /// <summary>
        /// This call is logged under the name Register rather than Signup.
        /// </summary>
        public override UTask<AccountOrQueueToken> Signup(string username, string password, string email, string externalAuthName, string externalAuthTicket)
        {
            Jot.Msg("backendmonkey", "Register", username, email, externalAuthName, externalAuthTicket);
            if (FailedByChance())
            {
                var ret = new UTask<AccountOrQueueToken>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }
            return DelayTask(backend.Signup(username, password, email, externalAuthName, externalAuthTicket));
        }

        public override UTask SendAccountRecoveryEmail(string email)
        {
          Jot.Msg("backendmonkey", "SendAccountRecoveryEmail", email);
          if (FailedByChance())
          {
            // The task here stays pending until the delayed fault is applied, like the other
            // failure paths.
            var ret = new UTask<object>();
            Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
            return ret;
          }
          return DelayTask(backend.SendAccountRecoveryEmail(email));
        }

        public override UTask SendAccountRecoveryUsername(string username)
        {
          Jot.Msg("backendmonkey", "SendAccountRecoveryUsername", username);
          if (FailedByChance())
          {
            var ret = new UTask<object>();
            Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
            return ret;
          }
          return DelayTask(backend.SendAccountRecoveryUsername(username));
        }

        /// <summary>
        /// Config and session setters are forwarded synchronously, with no failure roll or delay.
        /// </summary>
        public override void SetConnectionConfig(Dictionary<string, string> configs, GameConfig gameConfig)
        {
            backend.SetConnectionConfig(configs, gameConfig);
        }
        public override void SetSecretConfig(Dictionary<string, string> configs, GameConfig gameConfig)
        {
            backend.SetSecretConfig(configs, gameConfig);
        }
        public override void SetSessionTicket(string sessionTicket, GeneralID userId)
        {
            backend.SetSessionTicket(sessionTicket, userId);
        }
        /// <summary>
        /// The coroutine host is created only in play mode; outside it, coroutineContext stays null
        /// and every Delay runs inline. The inner backend is set up either way.
        /// </summary>
        public override void Setup(Func<string, ItemConfig> getItemConfig, bool shouldBeEnabled)
        {
            if (UnityEngine.Application.isPlaying)
            {
                var coroutineContextObject = new UnityEngine.GameObject("SBABackendWrapperMonkey");
                coroutineContextObject.hideFlags = UnityEngine.HideFlags.DontSave;
                UnityEngine.GameObject.DontDestroyOnLoad(coroutineContextObject);
                coroutineContext = coroutineContextObject.AddComponent<CoroutineContext>();
            }
            backend.Setup(getItemConfig, shouldBeEnabled);
        }

        /// <summary>
        /// Schedules the action after a random wait between DelayMinMs and DelayMaxMs. It runs the
        /// action at once when there is no coroutine context or IsDelayed is false. In the inline
        /// case, an exception is logged and rethrown into whichever call invoked Delay.
        /// </summary>
        void Delay(Action action)
        {
            if (coroutineContext == null || !this.IsDelayed)
            {
                try
                {
                    if (action != null)
                    {
                        action();
                    }
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                    throw;
                }
            }
            else
            {
                coroutineContext.StartCoroutine(CoDelay(action, UnityEngine.Random.Range(this.DelayMinMs, this.DelayMaxMs)));
            }
        }

        /// <summary>
        /// Counts itself in Running only during the wait, then runs the action. The delay is
        /// converted from ms to seconds, so 250 ms waits 0.25 s. An exception is logged and
        /// rethrown inside the coroutine.
        /// </summary>
        System.Collections.IEnumerator CoDelay(Action action, int delayInMs)
        {
            Jot.Msg("backendmonkey", "running task with delay", delayInMs, "in ms");
            coroutineContext.Running++;
            yield return new UnityEngine.WaitForSeconds(delayInMs / 1000.0f);
            coroutineContext.Running--;
            try
            {
            if (action != null)
            {
                action();
            }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogException(e);
                throw;
            }
        }
        /// <summary>
        /// Maintenance and id-generation calls are forwarded directly and are not affected by
        /// chances or delays.
        /// </summary>
        public override void CheckForLongRunningTasks()
        {
            backend.CheckForLongRunningTasks();
        }
        public override string GenerateItemId()
        {
            return backend.GenerateItemId();
        }
        public override string GenerateProcId()
        {
            return backend.GenerateProcId();
        }
        public override string GenerateCharacterId()
        {
            return backend.GenerateCharacterId();
        }
        /// <summary>
        /// Both AllocateUserUploadSlot overloads log under the same message name and apply the
        /// usual fail-then-delay handling.
        /// </summary>
        public override UTask<UploadSlot> AllocateUserUploadSlot(string path, string tag, string comment, string mime)
        {
            Jot.Msg("backendmonkey", "AllocateUserUploadSlot");
            if (FailedByChance())
            {
                var ret = new UTask<UploadSlot>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }

            return DelayTask(backend.AllocateUserUploadSlot(path, tag, comment, mime));
        }
        public override UTask<UploadSlot> AllocateUserUploadSlot(GeneralID userId, string sessionTicket, string path, string tag, string comment, string mime)
        {
            Jot.Msg("backendmonkey", "AllocateUserUploadSlot");
            if (FailedByChance())
            {
                var ret = new UTask<UploadSlot>();
                Delay(() => ret.CompleteFault(new AlleraException("A monkey clogged the wires.")));
                return ret;
            }

            return DelayTask(backend.AllocateUserUploadSlot(userId, sessionTicket, path, tag, comment, mime));
        }
    }
}
