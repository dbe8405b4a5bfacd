/*
 * Watches a folder inside a workspace and checks files in as they change or are created. The main
 * thread starts a background worker and hooks a FileSystemWatcher whose handlers push full paths
 * onto a queue shared through ThreadRunParams. It then reads console lines until one is exit. The
 * worker waits on the queue's monitor, drains it in batches, applies local changes to each batch
 * and checks it in with the comment Auto-checkin. Setting Exit and joining the worker ends the
 * run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    //This is a stupid implementation used for test pourpose.
    //Use it at your own risk
    internal class AutoCheckinCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return "autoci command\r\n" +
                "This is an experimental command to watch for changes on a given path\r\n" +
                "and perform a checkin of the changed file each time a change happens.\r\n" +
                "\r\n" +
                "Usage:\r\n" +
                "cm autoci path-to-watch\r\n";
        }

        protected override string DoGetUsage()
        {
            return string.Empty;
        }

        protected override string DoGetHelp()
        {
            return string.Empty;
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(cla, null, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string strPath = cla.ReadArgument();

            if (strPath == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            WorkspaceInfo wkInfo = GetWorkspaceFromPath(
                strPath, false);

            if (wkInfo == null)
            {
                notifier.NotifyError(string.Format(
                 "The path you specified ({0}) doesn't belong to a workspace. You need to specify a path that is inside an existing workspace for this experimental command to work", strPath));
                return 1;
            }

            // The path is made absolute after the workspace check, so the watcher and the messages
            // use the full path.
            strPath = Path.GetFullPath(strPath);

            notifier.NotifyMessage(string.Format("Watching {0}", strPath));

            ThreadRunParams p = new ThreadRunParams()
            {
                FileQueue = new Queue<string>()
            };
            p.Exit = false;
            p.WkInfo = wkInfo;
            p.Notifier = this;

            // The worker starts first; because it is a background thread, it does not keep the
            // process alive on its own.
            Thread tr = new Thread(ThreadRun);
            tr.IsBackground = true;
            tr.Start(p);

            FileSystemWatcher watcher = new FileSystemWatcher(strPath);
            watcher.IncludeSubdirectories = true;
            watcher.EnableRaisingEvents = true;

            // Watcher callbacks run on other threads, so each enqueue happens under the queue
            // lock, and PulseAll wakes the worker waiting on that same object. Only changes and
            // creations are queued, not deletions or renames.
            watcher.Changed += (sender, args) =>
            {
                notifier.NotifyMessage(
                    string.Format("Changed {0}", args.Name));

                lock (p.FileQueue)
                {
                    p.FileQueue.Enqueue(args.FullPath);
                    Monitor.PulseAll(p.FileQueue);
                }
            };

            watcher.Created += (sender, args) =>
            {
                notifier.NotifyMessage(
                    string.Format("Created {0}", args.Name));

                lock (p.FileQueue)
                {
                    p.FileQueue.Enqueue(args.FullPath);
                    Monitor.PulseAll(p.FileQueue);
                }
            };

            notifier.NotifyMessage(
                "Type 'exit' to exit");

            while (Console.ReadLine() != "exit")
            {
            }

            // Exit is volatile, so the worker sees this write. The worker checks it at the top of
            // each loop, which it reaches at least once a second thanks to the wait timeout. Join
            // then waits for any batch in progress to finish.
            p.Exit = true;
            tr.Join();

            return 0;
        }

        /// <summary>
        /// Loops until Exit is set, and each turn waits up to 1000 ms for a pulse, starting over on
        /// timeout. After a pulse it sleeps while still holding the lock, so watcher callbacks
        /// block until the queue is drained into fileList. Paths that no longer exist are dropped.
        /// An exception in a batch is reported and the loop continues, with that batch's paths
        /// already gone from the queue.
        /// </summary>
        static void ThreadRun(object o)
        {
            ThreadRunParams arg = o as ThreadRunParams;

            BaseCommandsImpl impl = new BaseCommandsImpl();

            while (!arg.Exit)
            {
                try
                {
                    List<string> fileList = new List<string>();

                    lock (arg.FileQueue)
                    {
                        if (!Monitor.Wait(arg.FileQueue, 1000))
                            continue;

                        //Wait 500 millis for the file to close
                        Thread.Sleep(500);

                        while (arg.FileQueue.Count > 0)
                        {
                            string file = arg.FileQueue.Dequeue();

                            if (!File.Exists(file))
                                continue;

                            if (file.StartsWith("."))
                                continue;

                            fileList.Add(file);
                        }
                    }

                    if (fileList.Count == 0)
                        continue;

                    // Includes dependencies, uses checkin as the operation and selects changed,
                    // locally moved and private items, so the listed paths are prepared for the
                    // checkin that follows.
                    ApplyLocalChangesOptions applyOpt = new ApplyLocalChangesOptions();
                    applyOpt.bIncludeDependencies = true;
                    applyOpt.MatchingOptions = new MovedMatchingOptions();
                    applyOpt.MatchingOptions.AllowedChangesPerUnit = 0.2;
                    applyOpt.MatchingOptions.bTxtMatchingOnlySameExtension = false;
                    applyOpt.MatchingOptions.bBinMatchingOnlySameExtension = false;
                    applyOpt.TypesToApply = ChangeTypes.Changed | ChangeTypes.LocallyMoved | ChangeTypes.Private;
                    applyOpt.Operation = DependenciesOperation.Checkin;

                    List<string> paths;
                    List<ItemError> comments;
                    Client.BaseCommands.ApplyChanges.Apply(
                        arg.WkInfo, fileList, applyOpt,
                        arg.Notifier, out paths, out comments);

                    // The checkin gets the same fileList that went through Apply.
                    CheckinParams checkinParams = new CheckinParams();
                    checkinParams.comment = "Auto-checkin";
                    checkinParams.flags = CheckinFlags.None;
                    checkinParams.paths = fileList.ToArray();

                    CheckinResult res = impl.CheckIn(arg.WkInfo, checkinParams);
                    arg.Notifier.NotifyMessage("Checkin: " + res.ChangedTree.RevInfo.Changeset.ToString());
                }
                catch (Exception ex)
                {
                    arg.Notifier.NotifyError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Holds the state shared by the main thread, the watcher callbacks and the worker.
        /// FileQueue is both the path queue and the lock and monitor object. Exit is volatile
        /// because it is written without a lock.
        /// </summary>
        class ThreadRunParams
        {
            internal Queue<string> FileQueue;
            internal volatile bool Exit;
            internal WorkspaceInfo WkInfo;
            internal ICmdNotifier Notifier;
        }
    }
}
