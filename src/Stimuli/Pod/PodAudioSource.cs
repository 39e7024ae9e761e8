namespace Stimuli.Pod
{
    // The value the pod receives as LS= and RS=.
    public enum PodAudioSource
    {
        Oscillator = 0,
        /// <summary>
        /// After Initialize both sides are at 1, as the tests check.
        /// </summary>
        AudioInput = 1
    }
}
