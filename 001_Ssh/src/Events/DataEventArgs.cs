/*
 * Generic event arguments that carry one payload of any type, set by the constructor and
 * replaceable through Data.
 */
using System;

namespace Events
{
    public class DataEventArgs<TEventDataType>
      : System.EventArgs
    {
        public DataEventArgs(TEventDataType data)
        {
            Data = data;
        }

        public TEventDataType Data
        {
            get { return _data; }
            set { _data = value; }
        }

        private TEventDataType _data;
    }

}
