// Stand-in for Steamworks.Callback<T> (Steamworks.NET; not available here). No Steam client runs here, so it never fires.
namespace Steamworks
{
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        public static Callback<T> Create(DispatchDelegate func)
        {
            // The handler is dropped and never called here, unlike Steamworks.NET, which registers
            // it for dispatch.
            return new Callback<T>();
        }
    }
}
