using System;

using CoreGraphics;

namespace Daldevel.Protocols
{
public abstract class XtermStandard : Xterm
{
	public XtermStandard(nint handle) : base(handle) {}
	public XtermStandard(CGRect frameRect) : base(frameRect) {}
	public XtermStandard() {}

	protected override void AdjusTerminalSize(out bool viewSizeChanged, out bool terminalSizeChanged) {
		base.AdjusTerminalSize(out viewSizeChanged, out terminalSizeChanged);
		if (fixedCellCount.W > 0 && fixedCellCount.H > 0) return; // the terminal size is hard-set...

		// Keep the cell count at or above a nominal minimum.
		int w = Clamp(viewCellCount.W, 20, int.MaxValue);
		int h = Clamp(viewCellCount.H, 5, int.MaxValue);

		lock (buffer) {
			// We size the buffer first...
			terminalSizeChanged = buffer.SetSize(w, h);
			// If the buffer retuns true, we must propagate the size's change onward to the terminal emulator...
			if (terminalSizeChanged) terminal.SetSize(w, h);
		}
	}

} // class XtermStandard

} // namespace Daldevel.Protocols
