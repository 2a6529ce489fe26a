/*
 * Runs the loop of one server thread. Subclasses override Init, Update and OnTerminate and
 * register periodic calls with AddSheduleCall. Run starts the stopwatch and calls Init once. Each
 * pass then measures dt, runs Update and every due scheduled call through Tools.CallFunc, and
 * sleeps sleepWait ms. When Terminate is called from any thread, the loop ends and OnTerminate
 * runs on the loop thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ZServer.Game
{
    // Base of the server threads: Init, then a loop of Update(dt) and the scheduled calls until Terminate().
    public class GameThread
    {
        class SheduleCall
        {
            public float period;
            public Action func;
            public double next;
        }

        public int gameIndex;
        readonly int sleepWait;
        /// <summary>
        /// This is volatile so that the loop thread sees the flag when Terminate sets it from
        /// another thread.
        /// </summary>
        volatile bool isTerminate;
        readonly List<SheduleCall> calls = new List<SheduleCall>();
        readonly Stopwatch stopwatch = new Stopwatch();

        public GameThread(int sleepWait, string threadName, int gameIndex)
        {
            this.sleepWait = sleepWait;
            this.gameIndex = gameIndex;
        }

        protected virtual void Init() { }

        protected virtual void Update(float dt) { }

        protected virtual void OnTerminate() { }

        // func runs every period seconds, the first time offset seconds after the loop starts
        protected void AddSheduleCall(float period, Action func, float offset)
        {
            // Times use the stopwatch, which starts only in Run. A call added before Run therefore
            // counts its offset from the start of Run.
            calls.Add(new SheduleCall { period = period, func = func, next = stopwatch.Elapsed.TotalSeconds + offset });
        }

        public void Terminate()
        {
            isTerminate = true;
        }

        public void Run()
        {
            stopwatch.Start();
            Init();
            double last = stopwatch.Elapsed.TotalSeconds;
            while (!isTerminate)
            {
                double now = stopwatch.Elapsed.TotalSeconds;
                // The first pass's dt covers only the time since Init returned, not Init itself.
                float dt = (float)(now - last);
                last = now;
                Tools.CallFunc(() => Update(dt), gameIndex);
                for (int i = 0; i < calls.Count; i++)
                {
                    SheduleCall call = calls[i];
                    if (now < call.next) continue;
                    // Stepping by one period keeps a steady rhythm. If the thread fell more than a
                    // period behind, the next time restarts from now instead of firing repeatedly:
                    // with period 1, next 10 and now 13.5, next becomes 11 and then 14.5.
                    call.next += call.period;
                    if (call.next < now) call.next = now + call.period;
                    Tools.CallFunc(call.func, gameIndex);
                }
                // Scheduled calls can fire no more finely than one pass, that is sleepWait ms plus
                // the time of the work.
                Thread.Sleep(sleepWait);
            }
            OnTerminate();
        }
    }
}
