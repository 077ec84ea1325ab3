/*
 * Each PanelMotion instance animates one IMGUI panel. Step is called whenever the panel is drawn,
 * taking the target rect and returning the rect to draw, and Alpha gives its fade. After more than
 * 0.25 s without a Step, the panel resets slightly below its target and fully transparent, so it
 * slides up and fades in when it reappears.
 */
using UnityEngine;

namespace NorseSense
{
    // Eases a panel toward its target rect and fades it in again after it
    // has not been drawn for a moment.
    internal class PanelMotion
    {
        private const float Speed = 16f;
        private const float FadeTime = 0.15f;
        private const float Slide = 6f;

        private Rect _rect;
        private float _lastStep;

        internal float Alpha { get; private set; }

        internal Rect Step(Rect target)
        {
            float now = Time.unscaledTime;
            // _lastDrawn starts at −10, so the first call always takes this reset path.
            if (now - _lastDrawn > 0.25f)
            {
                _rect = new Rect(target.x, target.y + Slide, target.width, target.height);
                Alpha = 0f;
                _lastStep = now;
            }
            _lastDrawn = now;

            // IMGUI calls OnGUI for several event types per frame, and advancing only on Repaint
            // moves the panel once per frame.
            if (Event.current.type == EventType.Repaint)
            {
                // dt is capped at 0.1 s so a long hitch cannot make the panel jump.
                float dt = Mathf.Min(now - _lastStep, 0.1f);
                _lastStep = now;
                // This is a frame-rate-independent exponential ease; at 60 fps, dt ≈ 0.0167 gives
                // blend ≈ 1 − e^(−0.267) ≈ 0.23 of the remaining distance per frame.
                float blend = 1f - Mathf.Exp(-Speed * dt);
                _rect.x = Mathf.Lerp(_rect.x, target.x, blend);
                _rect.y = Mathf.Lerp(_rect.y, target.y, blend);
                _rect.width = Mathf.Lerp(_rect.width, target.width, blend);
                _rect.height = Mathf.Lerp(_rect.height, target.height, blend);
                // Alpha reaches 1 after FadeTime, 0.15 s, of repaints.
                Alpha = Mathf.MoveTowards(Alpha, 1f, dt / FadeTime);
            }
            return _rect;
        }

        private float _lastDrawn = -10f;
    }
}
