/*
 * Runs queued callbacks on one background thread. The thread polls a shared queue under SyncRoot,
 * copies the whole queue out, and runs that batch outside the lock. Processing is true while a
 * copied batch runs. Paused makes the thread sleep without taking work, and EnsureCompletion
 * relies on it to wait for the current batch and then run what is left on the caller's thread.
 * Stop makes the loop exit on its next unpaused turn and makes later QueueWorkItem calls drop
 * their items. Items still queued at that moment are not run by the thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Tortabex.FileSystem.Repository.Logic
{
    public class DedicatedThreadPool
    {
        private Thread RunningThread { get; set; }
        private object SyncRoot { get; set; }
        private bool Continue { get; set; }
        private Queue<WaitCallback> WorkList { get; set; }

        public DedicatedThreadPool(string threadName = "Dedicated Thread Worker")
        {

            SyncRoot = new object();
            Continue = true;
            Paused = false;
            WorkList = new Queue<WaitCallback>();
            Processing = false;
            RunningThread = new Thread(ThreadMethod);
            // A background thread does not keep the process alive when the process exits.
            RunningThread.IsBackground = true;
            RunningThread.Name = threadName;
            RunningThread.Start();

        }

        public void QueueWorkItem(WaitCallback item)
        {
            if (item != null)
                QueueWorkItemInternal(item);
        }

        public void Stop()
        {
            lock (SyncRoot)
            {
                Continue = false;
            }
        }

        private void QueueWorkItemInternal(WaitCallback item)
        {
            lock (SyncRoot)
            {
                // After Stop, new items are dropped without notice.
                if (Continue)
                    WorkList.Enqueue(item);
            }
        }

        private bool Processing { get; set; }

        private bool Paused { get; set; }

        private void Pause()
        {
            lock (SyncRoot)
            {
                Paused = true;
            }
        }

        private void Resume()
        {
            lock (SyncRoot)
            {
                Paused = false;
            }
        }

        private void ThreadMethod()
        {
            WaitCallback[] work = null;
            bool goSleep = false;
            while (true)
            {
                goSleep = false;
                lock (SyncRoot)
                {
                    if (Paused)
                    {
                        goSleep = true;
                    }
                    else
                    {
                        if (!Continue)
                        {
                            break;
                        }
                        // The copy and the clear happen under one lock, so each item goes into
                        // exactly one batch.
                        work = WorkList.Count > 0 ? WorkList.ToArray() : null;
                        WorkList.Clear();
                        // Set in the same lock as the copy. EnsureCompletion therefore never sees
                        // an empty queue with Processing false while a batch is still waiting to
                        // run.
                        Processing = work != null;
                    }
                }
                if (goSleep)
                    Thread.Sleep(50);
                else
                {
                    if (work == null)
                        Thread.Sleep(10);
                    else
                    {
                        ExecuteWork(work);
                        lock (SyncRoot)
                        {
                            Processing = false;
                        }
                    }
                }
            }
        }

        private void ExecuteWork(WaitCallback[] work)
        {
            if (work != null)
            {
                for (int i = 0; i < work.Length; i++)
                {
                    if (work[i] != null)
                        work[i](null);
                }
            }
        }

        /// <summary>
        /// On return, each item queued before the call has run, either in the thread's batch or
        /// here on the caller's thread. The thread is then resumed, even if it was paused before
        /// the call.
        /// </summary>
        public void EnsureCompletion()
        {
            Pause();
            while (true)
            {
                lock (SyncRoot)
                {
                    // Set again on each turn, as another caller's Resume may have cleared it.
                    Paused = true;
                    if (!Processing)
                    {
                        break;
                    }
                }
                // Polls every millisecond until the running batch finishes.
                Thread.Sleep(1);
            }
            WaitCallback[] work = null;
            lock (SyncRoot)
            {
                work = WorkList.ToArray();
                WorkList.Clear();
            }
            ExecuteWork(work);
            Resume();
        }
    }
}
