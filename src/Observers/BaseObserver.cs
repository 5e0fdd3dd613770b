/*
 * Each new instance overwrites the static Current, so it points to the last observer created;
 * IsRunning is a settable flag.
 */
namespace LormeDor.Front.SevenRooms.Observers
{
    public class BaseObserver
    {
        public BaseObserver()
        {
            Current = this;
        }

        public static BaseObserver Current
        {
            get;
            set;
        }

        public bool IsRunning
        {
            get;
            set;
        }
    }
}
