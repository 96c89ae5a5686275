/*
 * Carries the event data and handler signature that layout rectangles use to report which control
 * they show, with Position holding the rectangle's layout index.
 */
using System;
using AlmeLio.Objects;

namespace AlmeLio.Compositors
{
    public class CompositorEvents
    {
        public class ControlChangedEventArgs : EventArgs
        {
            public IAgentControl? Control;
            public int Position;

            public ControlChangedEventArgs(IAgentControl? control, int position)
            {
                Control = control;
                Position = position;
            }
        }

        public delegate void ControlChangedEventHandler(LayoutRectangle sender, ControlChangedEventArgs e);
    }
}
