/*
 * Holds a key-value store that is shared by a list of observers. Attach and Detach return false
 * instead of adding a duplicate or removing an observer that is not there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WPFMindControls.Line
{
    public class Subject
    {
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
        protected List<Observer> ListObserver = new List<Observer>();

        public Subject(Dictionary<string, object> data = null) {
            if (data != null)
                Data = data;
        }
        public bool Attach(Observer obj)
        {
            if (ListObserver.Contains(obj)) return false;

            ListObserver.Add(obj);
            return true;
        }
        public bool Detach(Observer obj)
        {
            if (!ListObserver.Contains(obj)) return false;
            ListObserver.Remove(obj);
            return true;
        }
        public void Notify(object from, string key, object value)
        {
            // The value is stored before anyone is notified. Every observer except the sender is
            // then called in the order it was attached, so the sender does not get its own change
            // back.
            Data[key] = value;
            foreach (var item in ListObserver)
            {
                if (item ==from) continue;
                item.OnPropertyChanged(key, value);
            }
        }
    }
}
