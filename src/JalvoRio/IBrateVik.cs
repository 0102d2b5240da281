/*
 * Declares an interface with two parameterless, void plugin methods for implementers.
 */
namespace JalvoRio
{
    public interface IBrateVik
    {
        void InitPlugin();

        void UninitPlugin();
    }
}
