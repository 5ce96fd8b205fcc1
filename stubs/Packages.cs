// Stand-ins for two packages that no registry serves here: Lean Localization (each
// LeanLocalization's current language; no texts are translated) and Live2D Cubism (the model,
// the look controller and the sample's look target; models are neither drawn nor turned).
using UnityEngine;

namespace Lean.Localization
{
    public class LeanLocalization : MonoBehaviour
    {
        public string CurrentLanguage { get; set; }

        public static void SetCurrentLanguageAll(string newLanguage)
        {
            foreach (LeanLocalization localization in FindObjectsByType<LeanLocalization>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (localization.enabled) localization.CurrentLanguage = newLanguage;
            }
        }

        public static string GetFirstCurrentLanguage()
        {
            foreach (LeanLocalization localization in FindObjectsByType<LeanLocalization>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (localization.enabled) return localization.CurrentLanguage;
            }

            return null;
        }
    }
}

namespace Live2D.Cubism.Core
{
    public class CubismModel : MonoBehaviour { }
}

namespace Live2D.Cubism.Framework.LookAt
{
    public class CubismLookController : MonoBehaviour
    {
        /// <summary>What the model looks at.</summary>
        public Object Target { get; set; }
    }
}

namespace Live2D.Cubism.Samples.OriginalWorkflow.Demo
{
    public class CubismLookTarget : MonoBehaviour { }
}
