using System;

namespace TaldaZa.Animation
{
	// SHELL (issue 3): replaced by the real actions.
	public abstract class Action
	{
		public TimeSpan Time { get; protected set; }
		public abstract void Apply();
	}

	public abstract class WidgetAction : Action
	{
		public Widget Widget { get; protected set; }
	}

	public class DelegateAction : Action
	{
		System.Action _callback;
		public DelegateAction(TimeSpan time, System.Action callback) { Time = time; _callback = callback; }
		public override void Apply() { _callback(); }
	}

	public class AddWidgetAction : WidgetAction
	{
		public AddWidgetAction(TimeSpan time, Widget widget) { Time = time; Widget = widget; }
		public override void Apply() { Widget.Screen.Widgets.AddLast(Widget); }
	}

	public class RemoveWidgetAction : WidgetAction
	{
		public RemoveWidgetAction(TimeSpan time, Widget widget) { Time = time; Widget = widget; }
		public override void Apply() { Widget.Screen.Widgets.Remove(Widget); }
	}

	public class DepthWidgetAction : WidgetAction
	{
		int _depth;
		public DepthWidgetAction(TimeSpan time, Widget widget, int depth) { Time = time; Widget = widget; _depth = depth; }
		public override void Apply() { Widget.Depth = _depth; }
	}
}
