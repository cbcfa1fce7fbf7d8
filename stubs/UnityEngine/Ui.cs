// Stand-in for Unity's uGUI Button and the event system's StandaloneInputModule: a click the host queues presses the button through the module.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        /// <summary>What the button does when pressed.</summary>
        public Action onClick;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Press()
        {
            if (isActiveAndEnabled) onClick?.Invoke();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class StandaloneInputModule : MonoBehaviour
    {
        private static readonly List<Button> clicks = new List<Button>();

        /// <summary>Host side: clicks the button in the next frame's Process.</summary>
        public static void QueueClick(Button button) => clicks.Add(button);

        /// <summary>A click not processed in its frame is lost, as a mouse click would be.</summary>
        private void Update()
        {
            Process();
            clicks.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Process()
        {
            foreach (Button button in clicks.ToList()) if (button) button.Press();
        }
    }
}
