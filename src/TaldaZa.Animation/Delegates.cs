/*
 * Callback signatures for widget events and layout changes; ChangedScreens also receives the old
 * and new primary Screen.
 */
namespace TaldaZa.Animation
{
	public delegate void ButtonWidgetOnClick ();
	public delegate void ButtonWidgetOnHold ();
	public delegate void ButtonWidgetOnPress ();
	public delegate void ChangedLayout ();
	public delegate void ChangedScreens (Screen oldPrimary, Screen newPrimary);
	public delegate void ColorPickerWidgetOnChange ();
}
