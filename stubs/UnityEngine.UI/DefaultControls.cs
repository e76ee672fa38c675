// Stand-in for uGUI's DefaultControls: builds the same object hierarchy Unity's menu items make;
// written for this project.
namespace UnityEngine.UI
{
    /// <summary>
    /// Builds the uGUI default slider as a GameObject tree: CreateSlider makes the root with its
    /// Slider, adds the children through CreateUIObject, sets their anchors, sizes and images, then
    /// points the slider at the fill, the handle and the handle's image.
    /// </summary>
    public static class DefaultControls
    {
        /// <summary>The sprites the controls use (none here: blank art).</summary>
        public struct Resources
        {
            public Sprite standard;
            public Sprite background;
            public Sprite knob;
        }

        private static readonly Color s_DefaultSelectableColor = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Unity's slider: "Slider" (160x20) holding Background, Fill Area/Fill and
        /// Handle Slide Area/Handle, with fillRect, handleRect and targetGraphic set. It is not
        /// parented; the caller places it.
        /// </summary>
        public static GameObject CreateSlider(Resources resources)
        {
            var root = new GameObject("Slider", typeof(RectTransform), typeof(Slider));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 20f);

            GameObject background = CreateUIObject("Background", root, typeof(CanvasRenderer), typeof(Image));
            GameObject fillArea = CreateUIObject("Fill Area", root);
            GameObject fill = CreateUIObject("Fill", fillArea, typeof(CanvasRenderer), typeof(Image));
            GameObject handleArea = CreateUIObject("Handle Slide Area", root);
            GameObject handle = CreateUIObject("Handle", handleArea, typeof(CanvasRenderer), typeof(Image));

            var backgroundImage = background.GetComponent<Image>();
            backgroundImage.sprite = resources.background;
            backgroundImage.type = Image.Type.Sliced;
            backgroundImage.color = s_DefaultSelectableColor;
            var backgroundRect = (RectTransform)background.transform;
            backgroundRect.anchorMin = new Vector2(0f, 0.25f);
            backgroundRect.anchorMax = new Vector2(1f, 0.75f);
            backgroundRect.sizeDelta = new Vector2(0f, 0f);

            var fillAreaRect = (RectTransform)fillArea.transform;
            fillAreaRect.anchorMin = new Vector2(0f, 0.25f);
            fillAreaRect.anchorMax = new Vector2(1f, 0.75f);
            fillAreaRect.anchoredPosition = new Vector2(-5f, 0f);
            fillAreaRect.sizeDelta = new Vector2(-20f, 0f);

            var fillImage = fill.GetComponent<Image>();
            fillImage.sprite = resources.standard;
            fillImage.type = Image.Type.Sliced;
            fillImage.color = s_DefaultSelectableColor;
            ((RectTransform)fill.transform).sizeDelta = new Vector2(10f, 0f);

            var handleAreaRect = (RectTransform)handleArea.transform;
            handleAreaRect.sizeDelta = new Vector2(-20f, 0f);
            handleAreaRect.anchorMin = new Vector2(0f, 0f);
            handleAreaRect.anchorMax = new Vector2(1f, 1f);

            var handleImage = handle.GetComponent<Image>();
            handleImage.sprite = resources.knob;
            handleImage.color = s_DefaultSelectableColor;
            ((RectTransform)handle.transform).sizeDelta = new Vector2(20f, 0f);

            var slider = root.GetComponent<Slider>();
            slider.fillRect = (RectTransform)fill.transform;
            slider.handleRect = (RectTransform)handle.transform;
            slider.targetGraphic = handleImage;
            return root;
        }

        private static GameObject CreateUIObject(string name, GameObject parent, params System.Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            foreach (System.Type t in components)
            {
                go.AddComponent(t);
            }
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
