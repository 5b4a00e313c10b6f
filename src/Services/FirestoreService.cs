/*
 * Watches one Firestore document and turns two boolean fields on it into main-window actions: a
 * reset field triggers a soft reset and a restart field triggers a PC restart, and each flag is
 * then written back to false. StartAsync loops until the listener is attached, doubling its retry
 * delay from 5 seconds up to 120 after each failure. It gives up at once if the credentials file
 * is missing. The listener runs each action on the UI dispatcher. Stop ends the listener and
 * blocks until it has stopped.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    public class FirestoreService
    {
        private readonly MainWindow _mainWindow;
        private FirestoreDb? _db;
        /// <summary>
        /// Null until StartAsync attaches it. Stop does nothing while it is null.
        /// </summary>
        private FirestoreChangeListener? _listener;

        public FirestoreService(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public async Task StartAsync()
        {
            int retryDelay = 5; // Start with 5s retry

            while (true)
            {
                try
                {
                    if (!File.Exists(Config.FirestoreCredentialsPath))
                    {
                        Log.Fatal("CRITICAL: Firestore Credentials MISSING at {Path}. Cloud Reset DISABLED.", Config.FirestoreCredentialsPath);
                        // Leaving the loop here means no listener is attached and no retry
                        // follows.
                        break; 
                    }

                    // The Google client library reads credentials from this environment variable,
                    // so it must be set before CreateAsync.
                    Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", Config.FirestoreCredentialsPath);
                    _db = await FirestoreDb.CreateAsync("YOUR_FIREBASE_PROJECT_ID");
                    
                    Log.Information("Firestore connection established. Monitoring: {Field}", Config.FirestoreResetField);

                    var docRef = _db.Collection(Config.FirestoreCollection).Document(Config.FirestoreDocument);
                    // The callback fires on each snapshot, including the first one delivered when
                    // it attaches, so a flag that is already true at startup triggers at once.
                    _listener = docRef.Listen(snapshot =>
                    {
                        if (snapshot.Exists)
                        {
                            // The reset runs first and the flag is cleared after it. A reset that
                            // throws skips the clear and leaves the flag true in the document.
                            if (snapshot.TryGetValue<bool>(Config.FirestoreResetField, out bool resetVal) && resetVal)
                            {
                                Log.Warning("CLOUD RESET TRIGGERED via Firestore ({Field})", Config.FirestoreResetField);
                                // The listener callback hands the async lambda to the dispatcher
                                // and does not wait for the reset or the clear to complete.
                                _mainWindow.Dispatcher.Invoke(async () => {
                                    try
                                    {
                                        await _mainWindow.PerformSoftReset();
                                        await ClearFlagInCloud(docRef, Config.FirestoreResetField);
                                    }
                                    catch (Exception ex) { Log.Error(ex, "Unhandled exception intercepted during Cloud Reset Invoke"); }
                                });
                            }

                            if (snapshot.TryGetValue<bool>(Config.FirestoreRestartField, out bool restartVal) && restartVal)
                            {
                                Log.Warning("PC RESTART TRIGGERED via Firestore ({Field})", Config.FirestoreRestartField);
                                _mainWindow.Dispatcher.Invoke(async () => {
                                    try
                                    {
                                        // The restart flag is cleared first because the machine
                                        // may go down before a later step runs, and a flag left
                                        // true would trigger again on the next start. So the PC
                                        // restarts only once the flag is cleared.
                                        if (await ClearFlagInCloud(docRef, Config.FirestoreRestartField))
                                            await _mainWindow.PerformPCRestart();
                                    }
                                    catch (Exception ex) { Log.Error(ex, "Unhandled exception intercepted during PC Restart Invoke"); }
                                });
                            }
                        }
                    });

                    // The listener is now attached, so the loop ends.
                    retryDelay = 5; // Reset on success
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Firestore connection FAILED. Retrying in {Delay}s...", retryDelay);
                    await Task.Delay(TimeSpan.FromSeconds(retryDelay));
                    // Successive delays run 5, 10, 20, 40, 80, 120, 120 seconds, and so on.
                    retryDelay = Math.Min(retryDelay * 2, 120); // Exponential backoff up to 2m
                }
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so a flag that fails to clear stays true and fires
        /// again on the next snapshot. Returns whether the flag was cleared.
        /// </summary>
        private async Task<bool> ClearFlagInCloud(DocumentReference docRef, string field)
        {
            try
            {
                // Only this one field is written. Writing false produces another snapshot, which
                // the listener ignores for this field.
                var updates = new System.Collections.Generic.Dictionary<string, object>
                {
                    { field, false }
                };
                await docRef.UpdateAsync(updates);
                Log.Information("Firestore flag {Field} cleared to FALSE", field);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "FAILED to clear Firestore flag {Field}", field);
                return false;
            }
        }

        public void Stop()
        {
            // Blocks the calling thread until the listener has stopped.
            _listener?.StopAsync().Wait();
        }
    }
}
