/*
 * Add appends to a shared list under a lock. GetWork returns that whole list and puts a fresh one
 * in its place, so the consumer iterates it without holding the lock.
 */
using System.Collections.Generic;

namespace ZServer
{
    // Thread-safe queue between two threads: one adds, the other takes all waiting items.
    public class WorkQueue
    {
        readonly object lockList = new object();
        List<object> list = new List<object>();

        public void Add(object item)
        {
            lock (lockList)
            {
                list.Add(item);
            }
        }

        public bool ToWorkFast()
        {
            lock (lockList)
            {
                return list.Count > 0;
            }
        }

        public List<object> GetWork()
        {
            lock (lockList)
            {
                List<object> work = list;
                list = new List<object>();
                return work;
            }
        }
    }
}
