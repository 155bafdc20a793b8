/*
 * Internal delegate type for timer callbacks that receive a state object.
 */
namespace SpeakerInformationManager.Core.Timers
{
    delegate void TimerCallback(object state);

}
