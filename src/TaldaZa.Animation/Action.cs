using System;

namespace TaldaZa.Animation
{
	/// <summary>
	/// Something that happens at a given time: queued in the ScreenManager, which applies it once Time is reached
	/// (or earlier, when it applies all actions of a screen or widget at once).
	/// </summary>
	public abstract class Action
	{
		public TimeSpan Time { get; protected set; }

		public abstract void Apply();
	}

	/// <summary>
	/// An action on one widget; the ScreenManager finds the actions of a widget or of a screen through it.
	/// </summary>
	public abstract class WidgetAction : Action
	{
		public Widget Widget { get; protected set; }
	}

	/// <summary>
	/// Calls a method at the given time.
	/// </summary>
	public class DelegateAction : Action
	{
		protected System.Action _callback;

		public DelegateAction(TimeSpan time, System.Action callback)
		{
			Time = time;
			_callback = callback;
		}

		public override void Apply()
		{
			_callback();
		}
	}

	/// <summary>
	/// Puts a widget on its screen at the given time.
	/// </summary>
	public class AddWidgetAction : WidgetAction
	{
		public AddWidgetAction(TimeSpan time, Widget widget)
		{
			Time = time;
			Widget = widget;
		}

		public override void Apply()
		{
			Widget.Screen.Widgets.AddLast(Widget);
		}
	}

	/// <summary>
	/// Takes a widget off its screen at the given time.
	/// </summary>
	public class RemoveWidgetAction : WidgetAction
	{
		public RemoveWidgetAction(TimeSpan time, Widget widget)
		{
			Time = time;
			Widget = widget;
		}

		public override void Apply()
		{
			Widget.Screen.Widgets.Remove(Widget);
		}
	}

	/// <summary>
	/// Changes the depth of a widget at the given time (the screen sorts its widgets by depth on its next update).
	/// </summary>
	public class DepthWidgetAction : WidgetAction
	{
		protected int _depth;

		public DepthWidgetAction(TimeSpan time, Widget widget, int depth)
		{
			Time = time;
			Widget = widget;
			_depth = depth;
		}

		public override void Apply()
		{
			Widget.Depth = _depth;
		}
	}

	/// <summary>
	/// Puts a widget at a given position at the given time: one step of a movement; the first step also brings
	/// the widget in front of the others of its depth.
	/// </summary>
	public class MoveWidgetAction : WidgetAction
	{
		protected Microsoft.Xna.Framework.Rectangle _position;
		protected bool _toFront;

		public MoveWidgetAction(TimeSpan time, Widget widget, Microsoft.Xna.Framework.Rectangle position, bool toFront)
		{
			Time = time;
			Widget = widget;
			_position = position;
			_toFront = toFront;
		}

		public override void Apply()
		{
			Widget.Position = _position;
			if (_toFront)
				Widget.MoveToFront();
		}
	}
}
