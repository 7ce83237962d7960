using System.Windows;
using System.Windows.Controls;

namespace Bririvia.Keyboard.Common.EyeGaze
{
	/// <summary>
	/// インジケータのカウントダウンの種類。
	/// </summary>
	public enum CountModes
	{
		Click,
		Expand,
		Adjust,
		Scroll,
	}

	/// <summary>
	/// 視線クリックで押すボタン。
	/// </summary>
	public enum MouseButtons
	{
		Left,
	}

	/// <summary>
	/// 視線クリックの種類。
	/// </summary>
	public enum ClickModes
	{
		Click,
	}

	/// <summary>
	/// 視線でフォーカスできるコントロール。
	/// </summary>
	public interface IEyeGazeFocusableControl
	{
	}

	/// <summary>
	/// 視線クリックを自分で処理するウィンドウ。EyeGazeClient に登録する。
	/// </summary>
	public interface IEyeGazeClickable
	{
		bool CanInvokeClick(Point point, bool isScrollMode);
		bool CanClick(Point point, bool isScrollMode);
		IEyeGazeFocusableControl GetFocusableControl(Point point);
		void InvokeClick(MouseButtons button, ClickModes clickMode, Point point);
	}

	/// <summary>
	/// 視線でクリックできるボタン。
	/// </summary>
	public class EyeGazeButton : Button, IEyeGazeFocusableControl
	{
	}

	/// <summary>
	/// 視線でクリックできるチェックボックス。
	/// </summary>
	public class EyeGazeCheckBox : CheckBox, IEyeGazeFocusableControl
	{
	}
}
