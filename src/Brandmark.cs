using System.Drawing;

namespace Bradevex {
    /// <summary>
    /// The Bradevex mark: two rounded panes side by side, the first with a round
    /// cut-out and the second with a closed-lid cut-out, plus a round pupil that
    /// fills the first pane's cut-out.
    /// </summary>
    internal static class Brandmark {
        /// <summary>
        /// All three path strings are written in this 1240 by 500 coordinate space; changing these
        /// constants without redrawing the paths would distort or clip the mark.
        /// </summary>
        public const float ViewW = 1240;
        public const float ViewH = 500;

        // The pane with the round opening.
        private const string PaneOpen =
            "M410 0C492.843 0 560 67.1573 560 150V350C560 432.843 492.843 500 410 500H150"+
            "C67.1573 500 3.2215e-06 432.843 0 350V150C3.2215e-06 67.1573 67.1573 0 150 0H410Z"+
            "M280 160C230.294 160 190 200.294 190 250C190 299.706 230.294 340 280 340"+
            "C329.706 340 370 299.706 370 250C370 200.294 329.706 160 280 160Z";
        // The pane with the closed-lid opening.
        private const string PaneShut =
            "M1090 0C1172.84 0 1240 67.1573 1240 150V350C1240 432.843 1172.84 500 1090 500"+
            "H830C747.157 500 680 432.843 680 350V150C680 67.1573 747.157 0 830 0H1090Z"+
            "M960 185C900.287 185 841.395 221.355 795.791 292.295L803.32 318.74"+
            "C891.426 240.424 1028.57 240.424 1116.68 318.74L1124.21 292.295"+
            "C1078.6 221.355 1019.71 185 960 185Z";
        // The round pupil, matching the open pane's cut-out.
        private const string Pupil =
            "M370 250C370 299.706 329.706 340 280 340C230.294 340 190 299.706 190 250"+
            "C190 200.294 230.294 160 280 160C329.706 160 370 200.294 370 250Z";

        /// <summary>Height that keeps the mark's own proportions.</summary>
        public static float HeightFor(float width) { return width * ViewH / ViewW; }

        /// <summary>
        /// Order matters: the pupil is filled last so it lands on top of the open pane's cut-out,
        /// which the even-odd hole in PaneOpen otherwise leaves empty.
        /// </summary>
        public static void Draw(Graphics g, RectangleF box, Color pane, Color pupil) {
            Icons.Fill(g, PaneOpen, box, pane, ViewW, ViewH);
            Icons.Fill(g, PaneShut, box, pane, ViewW, ViewH);
            // The pupil shares the cut-out's centre (280,250) and radius 90, so at a box width of
            // 124 it is an 18-unit circle exactly filling the opening.
            Icons.Fill(g, Pupil,    box, pupil, ViewW, ViewH);
        }
    }
}
