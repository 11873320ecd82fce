namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// Tells real key presses from the ones the server's autorepeat produces.
///
/// A repeated key shows up either as a release followed at once by a press,
/// or as a further press with no release in between. Neither is a new
/// stroke. It only decides; the grabber acts.
/// </summary>
internal sealed class X11RepeatFilter
{
        /// <summary>
        /// The most milliseconds between a release and the next press for the
        /// pair to count as autorepeat rather than a new stroke.
        /// </summary>
        internal const uint PairToleranceMs = 2;

        /// <summary>
        /// How long after the previous press a further press with no release
        /// in between still counts as the key being held. Past that, the press
        /// is believed.
        /// </summary>
        internal const uint StaleHoldMs = 1000;

        private bool _down;
        private bool _releaseSeen;
        private uint _releaseTime;
        private uint _lastPressTime;

        /// <summary>
        /// True when the press is believed: a real new stroke, or a further
        /// press more than <see cref="StaleHoldMs" /> after the last one.
        /// False when it follows a release within <see cref="PairToleranceMs" />,
        /// or repeats a press that was never released.
        /// </summary>
        public bool Press(uint time)
        {
                // Unsigned subtraction wraps when the server clock wraps, so a press timed before
                // the release gives a huge difference and is believed.
                var fillerPair = _releaseSeen && time - _releaseTime <= PairToleranceMs;
                // A press with no release since the last one, soon after it, is
                // the key still being held.
                var heldRepeat = _down && !_releaseSeen && time - _lastPressTime < StaleHoldMs;

                // Every press, believed or not, becomes the new reference, so a held key is judged
                // against its latest repeat and never goes stale while repeats keep coming.
                _down = true;
                _releaseSeen = false;
                _lastPressTime = time;
                return !(fillerPair || heldRepeat);
        }

        /// <summary>
        /// Records a release and its time, for the next press to be judged against.
        /// </summary>
        public void Release(uint time)
        {
                // The release time is kept until the next press, which alone decides whether the
                // pair was autorepeat.
                _down = false;
                _releaseSeen = true;
                _releaseTime = time;
        }

        /// <summary>
        /// Forgets the key's state, so the next press is believed.
        /// </summary>
        public void Reset()
        {
                _down = false;
                // Times are left alone; with both flags clear, neither check can fire on the next
                // press.
                _releaseSeen = false;
        }
}
