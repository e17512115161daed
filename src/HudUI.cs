/*
 * Refreshes the HUD each frame from the current game: points, distance to three decimals, and the
 * life icons.
 */
using UnityEngine;
using UnityEngine.UI;

public class HudUI : MonoBehaviour
{
	public Text PointsValue;
	public Text DistanceValue;
	
	public RectTransform LifeContainer;
	public float LifeDrainedAlpha = 0.3f;

	private void Update()
	{
		if (Game.current == null)
		{
			return;
		}
		PointsValue.text = Game.current.Points.ToString();
		DistanceValue.text = Game.current.Distance.ToString("0.000");
		
		for (int i = 0; i < LifeContainer.childCount; i++)
		{
			var canvasGroup = LifeContainer.GetChild(i).GetComponent<CanvasGroup>();
			// Icons are dimmed from the first child onward. With 3 children, MaxHits 3 and Hits 1,
			// child 0 gives 3 > 2 and is dimmed, while children 1 and 2 stay at full alpha.
			canvasGroup.alpha = LifeContainer.childCount - i > Game.current.MaxHits - Game.current.Hits ? LifeDrainedAlpha : 1f;
		}
	}
}
