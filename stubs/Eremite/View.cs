// Stand-in for the game's popups and HUD parts that src/ patches (Eremite.View and below). Each shows its text
// from the game's text service; keys are the game's own.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Eremite.View
{
    /// <summary>A yes/no popup; Show keeps the title and description it was given.</summary>
    public class DecisionPopup : MonoBehaviour
    {
        public string ShownTitle { get; private set; }
        public string ShownDescription { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(string title, string desc)
        {
            ShownTitle = title;
            ShownDescription = desc;
            gameObject.SetActive(true);
        }
    }
}

namespace Eremite.View.Popups
{
    /// <summary>The pause menu: Show and Close toggle it; MoveOn leaves the settlement.</summary>
    public class GameMenuPopup : MonoBehaviour
    {
        public const string AbandonDescKey = "MenuUI_GameMenu_AbandonPopup_Desc";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() => gameObject.SetActive(true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() => gameObject.SetActive(false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetAbandonPopupDesc() => GameHost.TextsService.GetLocaText(AbandonDescKey);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveOn() => GameHost.IsGameActive = false;
    }
}

namespace Eremite.View.HUD.Result
{
    /// <summary>The end-of-game popup; its description text is set up for a win or a loss.</summary>
    public class GameResultPopup : MonoBehaviour
    {
        private TMP_Text descText;
        public string Description => descText.text;

        private void Awake()
        {
            var go = new GameObject("Desc", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(transform, false);
            descText = go.GetComponent<TextMeshProUGUI>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUpDynamicTexts(bool hasWon)
            => descText.text = GameHost.TextsService.GetLocaText(hasWon ? "GameUI_GameResult_Won_Desc" : "GameUI_GameResult_Lost_Desc");
    }
}

namespace Eremite.View.HUD.Orders
{
    /// <summary>The tooltip of one side (positive or negative) of the reputation bar.</summary>
    public class ReputationBarTooltipTrigger : MonoBehaviour
    {
        private bool positive;

        public void SetUp(bool positive) => this.positive = positive;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDesc() => GameHost.TextsService.GetLocaText(positive ? "GameUI_ReputationBar_Positive_Desc" : "GameUI_ReputationBar_Negative_Desc");
    }
}

namespace Eremite.Windows
{
    // src/UI/ImperialUiHelper.cs names this namespace in a using directive; nothing from it is called.
    public static class NamespaceAnchor { }
}

namespace Eremite.WorldMap.UI
{
    // src/ names this namespace in using directives; nothing from it is called.
    public static class NamespaceAnchor { }
}
