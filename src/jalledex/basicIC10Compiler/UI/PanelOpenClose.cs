using UnityEngine;
using UnityEngine.UI;
using jalledex.basicIC10Compiler.FileControllers;
using InGameTextEditor;
using TextEditor = InGameTextEditor.TextEditor;

namespace jalledex.basicIC10Compiler.UI
{
    /// <summary>
    /// Slides the file panel between two X positions and fades a background behind it. Input to the
    /// editor is blocked while the panel is open.
    /// </summary>
    public class PanelOpenClose : MonoBehaviour
    {
        public RectTransform panel;
        public CanvasGroup background;
        public FilesLister filesListerScript;
        public TextEditor inputTextEditor;

        private bool panelOpened = false;
        public float openPositionX = 0f;
        public float closedPositionX = -365f;
        public float openAlpha = 0.75f;
        public float closedAlpha = 0f;
        private bool inMovement = false;
        private float goalPositionX = -365f;
        private float goalAlpha = 0f;
        private Vector3 panelPosition;
        private float currentAlpha;
        public float speed = 1f;
        private int screen_previousHeight = 0;
        private int screen_previousWidth = 0;

        /// <summary>
        /// Unity Start function
        /// </summary>
        private void Start()
        {
            // Only x is animated, and y is refreshed when the screen is resized, so the panel
            // keeps the z it had at start.
            panelPosition = panel.position;
        }

        /// <summary>
        /// Open or Close the background panel. Disable input if the panel is visible.
        /// </summary>
        /// <param name="closePanelOnly">Only close the panel. Does not reopen it if it's opened.</param>
        public void TogglePanel(bool closePanelOnly = false)
        {
            // If the call occurs from a desactivated button, don't consider the call as valid.
            if (closePanelOnly && !panelOpened)
                return;

            // Update open/close state and check inputTextEditor
            panelOpened = !panelOpened;
            // Blocks typing into the script editor while the panel is open.
            inputTextEditor.disableInput = panelOpened;

            // Update goal
            goalPositionX = panelOpened ? openPositionX : closedPositionX;
            goalAlpha = panelOpened ? openAlpha : closedAlpha;
            inMovement = true;
        }

        /// <summary>
        /// Unity Update function
        /// </summary>
        private void Update()
        {
            // Force panel update if the screen size has changed
            if (screen_previousHeight != Screen.height || screen_previousWidth != Screen.width)
            {
                // Screen sizes start at 0, so this also runs on the first frame and captures the
                // laid-out y.
                panel.ForceUpdateRectTransforms();
                screen_previousHeight = Screen.height;
                screen_previousWidth = Screen.width;
                panelPosition.y = panel.position.y;
            }

            // If the panel must not move, exit.
            if (!inMovement)
                return;

            // Compute new panel position and background alpha based on goal value and lerping
            panelPosition.x = Mathf.Lerp(panelPosition.x, goalPositionX, Time.deltaTime * speed);
            // The lerp factor deltaTime*speed gives an exponential ease-out, so the panel slows
            // down near the goal and needs the 0.4 cutoff below to stop.
            currentAlpha = Mathf.Lerp(currentAlpha, goalAlpha, Time.deltaTime * speed);

            panel.position = panelPosition;
            background.alpha = currentAlpha;
            // The background is turned off once it is almost transparent.
            background.gameObject.SetActive(currentAlpha >= 0.01f);

            // When the cutoff is reached, x stays up to 0.4 units short of the goal, and the alpha
            // may not have fully reached its goal.
            if (Mathf.Abs(panelPosition.x - goalPositionX) < 0.4f)
            {
                inMovement = false;

                if (!panelOpened)
                {
                    // The script list is refreshed only after a close has settled.
                    filesListerScript.UpdateScriptsList();
                }
            }
        }
    }
}
