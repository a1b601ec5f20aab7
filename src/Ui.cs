/*
 * Draws the match overlay and runs the admin panel's input. Tick polls the admin key: server
 * admins toggle the panel, and everyone else gets a short denial message. Draw paints the score
 * panel beside the minimap and, while it is open, the admin panel; both read the scores held in
 * View. Admin buttons only send requests through Admin.Request, and View's state changes once the
 * server replies. Tick and Draw both do nothing without a network instance and a local player, and
 * Tick also closes the panel then so the cursor is relocked.
 */
using UnityEngine;

namespace CaptureTheFlag;

internal static class Ui
{
    /// <summary>
    /// Also read by TakeInputPatch, which blocks character input while the panel is open.
    /// </summary>
    internal static bool AdminOpen;
    /// <summary>
    /// Arms the two-step reset; SetAdminOpen clears it on every open or close, so a reopened panel
    /// never starts half-confirmed.
    /// </summary>
    private static bool _confirmReset;
    /// <summary>
    /// Raw text of the delta field, kept as a string so partial input such as "-" survives between
    /// frames.
    /// </summary>
    private static string _delta = "1";
    private static string _deny = "";
    /// <summary>
    /// Deadline in Time.time: a denied key press at 10s shows the message until 13s.
    /// </summary>
    private static float _denyUntil;
    private static Texture2D _bg;
    private static GUIStyle _label;

    internal static void Toast(string text)
    {
        if (string.IsNullOrEmpty(text) || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }

    internal static void Announce(string text)
    {
        if (!string.IsNullOrEmpty(text) && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }

    internal static void Tick()
    {
        if (ZNet.instance == null || Player.m_localPlayer == null)
        {
            // Leaving the world while the panel is open would otherwise leave the cursor unlocked
            // and input blocked.
            if (AdminOpen) SetAdminOpen(false);
            return;
        }
        if (ZInput.GetKeyDown(Cfg.AdminKeyCode(), true))
        {
            if (!Admin.LocalIsAdmin())
            {
                _deny = "The Capture the Flag admin panel is only for server admins.";
                _denyUntil = Time.time + 3f;
            }
            else
            {
                SetAdminOpen(!AdminOpen);
            }
        }
    }

    private static void SetAdminOpen(bool open)
    {
        AdminOpen = open;
        _confirmReset = false;
        // The cursor is freed so the buttons can be clicked, and locked again for play on close.
        Cursor.lockState = open ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = open;
    }

    internal static void Draw()
    {
        if (ZNet.instance == null || Player.m_localPlayer == null) return;
        // A 1x1 texture is built once and stretched by DrawTexture into every panel background.
        if (_bg == null)
        {
            _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _bg.SetPixel(0, 0, new Color(.05f, .05f, .06f, .82f));
            _bg.Apply();
        }
        // 1080 is the reference height: 1440 gives 1.33, while 720 gives 0.67 and is clamped up to
        // 0.75. Every rect below is in unscaled units, hence w and h divided by scale.
        var scale = Mathf.Clamp(Screen.height / 1080f, .75f, 1.5f);
        var prev = GUI.matrix;
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
        var w = Screen.width / scale;
        var h = Screen.height / scale;
        // With the full map open, a 270-wide panel is centred at the top, so on a 1920-unit screen
        // it sits at x 825.
        var panel = Minimap.IsOpen()
            ? new Rect(Mathf.Max(8f, w * .5f - 135f), 24f, Mathf.Min(270f, w - 16f), 150f)
            : PanelUnderMinimap(w, scale);
        if (!InventoryGui.IsVisible())
            DrawScore(panel);
        // The denial text appears just below the score panel and never while the admin panel is
        // open.
        if (Time.time < _denyUntil && !AdminOpen)
            GUI.Label(new Rect(panel.x, panel.yMax + 4f, panel.width, 40f), _deny);
        if (AdminOpen)
            DrawAdmin(new Rect(w * .5f - 220f, h * .5f - 200f, 440f, 400f));
        // The previous matrix is restored so GUI code drawn after this one is not scaled too.
        GUI.matrix = prev;
    }

    /// <summary>
    /// Reused buffer for GetWorldCorners, so no array is allocated each frame.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    private static void DrawScore(Rect panel)
    {
        GUI.DrawTexture(panel, _bg);
        _label ??= new GUIStyle(GUI.skin.label) { richText = true, alignment = TextAnchor.UpperLeft, wordWrap = false, clipping = TextClipping.Clip };
        // Winner -1 means no winner yet, 0 is Red and any other value is Blue.
        var status = View.Winner < 0 ? "First to " + View.Values.WinTarget : "Winner: " + (View.Winner == 0 ? "Red" : "Blue");
        // The markup-free copy is the one measured, so the fit test sees only the visible
        // characters.
        var plain = "Points\nRed Total: " + View.Total(Side.Red) + "\nBlue Total: " + View.Total(Side.Blue) + "\n" + status
                    + "\ncaptures " + View.RedCaptures + "  chests " + View.RedStored + "  Events " + View.RedAdmin
                    + "\ncaptures " + View.BlueCaptures + "  chests " + View.BlueStored + "  Events " + View.BlueAdmin;
        var rich = "<b>Points</b>\n<color=#e85b4a>Red Total: " + View.Total(Side.Red) + "</color>\n<color=#6ea2ff>Blue Total: " + View.Total(Side.Blue) + "</color>\n" + status
                   + "\n<color=#e85b4a>captures " + View.RedCaptures + "  chests " + View.RedStored + "  Events " + View.RedAdmin + "</color>"
                   + "\n<color=#6ea2ff>captures " + View.BlueCaptures + "  chests " + View.BlueStored + "  Events " + View.BlueAdmin + "</color>";
        var width = Mathf.Max(20f, panel.width - 12f);
        var height = Mathf.Max(20f, panel.height - 10f);
        var content = new GUIContent(plain);
        // Shrinks from size 16 until the text fits. If nothing fits, the loop ends with fontSize
        // left at 9, the smallest tried.
        for (var size = 16; size > 8; size--)
        {
            _label.fontSize = size;
            var measured = _label.CalcSize(content);
            if (measured.x <= width && measured.y <= height)
                break;
        }
        GUI.Label(new Rect(panel.x + 6f, panel.y + 4f, width, height), rich, _label);
    }

    private static void DrawAdmin(Rect rect)
    {
        GUI.DrawTexture(rect, _bg);
        GUILayout.BeginArea(new Rect(rect.x + 12f, rect.y + 10f, rect.width - 24f, rect.height - 20f));
        GUILayout.Label("Capture the Flag admin");
        GUILayout.Label("Red " + View.Total(Side.Red) + "   Blue " + View.Total(Side.Blue) + "   target " + View.Values.WinTarget);
        GUILayout.Label("Adjustments add to a side's Events points; captures and chests are unchanged.");
        GUILayout.BeginHorizontal();
        GUILayout.Label("Delta", GUILayout.Width(50f));
        _delta = GUILayout.TextField(_delta ?? "1", GUILayout.Width(80f));
        GUILayout.EndHorizontal();
        // A failed parse leaves delta at 0, so bad text sends an adjustment of 0. Negative values
        // pass through and lower a side's Events points.
        int.TryParse(_delta, out var delta);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Adjust Red")) Admin.Request(AdminOp.Adjust, Side.Red, delta);
        if (GUILayout.Button("Adjust Blue")) Admin.Request(AdminOp.Adjust, Side.Blue, delta);
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);
        GUILayout.Label("New flags go straight into that side's team chest.");
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Add Red flag")) Admin.Request(AdminOp.AddFlag, Side.Red, 0);
        if (GUILayout.Button("Add Blue flag")) Admin.Request(AdminOp.AddFlag, Side.Blue, 0);
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);
        GUILayout.Label("Full reset clears captures, adjustments and the winner, deletes every Hildir chest and returns flags home.");
        if (!_confirmReset)
        {
            // The first click only arms the confirmation, and the request goes out on Confirm.
            if (GUILayout.Button("Reset match...")) _confirmReset = true;
        }
        else
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Confirm reset")) { Admin.Request(AdminOp.Reset, Side.Red, 0); _confirmReset = false; }
            if (GUILayout.Button("Cancel")) _confirmReset = false;
            GUILayout.EndHorizontal();
        }
        // Pushes Close to the bottom of the area.
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Close")) SetAdminOpen(false);
        GUILayout.EndArea();
    }

    /// <summary>
    /// Places the score panel directly under the small minimap at the same size. Corner 0 is the
    /// frame's bottom-left in screen pixels, flipped to GUI y and divided by scale. For example, a
    /// bottom-left of (1700, 800) at scale 1 on a 1080 screen gives left 1700 and top 280.
    /// </summary>
    private static Rect PanelUnderMinimap(float w, float scale)
    {
        var map = Minimap.instance;
        RectTransform frame = null;
        if (map != null)
        {
            // The map image is preferred, and the small map root's RectTransform is the fallback.
            if (map.m_mapImageSmall != null)
                frame = map.m_mapImageSmall.rectTransform;
            if (frame == null && map.m_smallRoot != null)
                frame = map.m_smallRoot.GetComponent<RectTransform>();
        }
        if (frame != null && frame.gameObject.activeInHierarchy)
        {
            frame.GetWorldCorners(Corners);
            var left = Corners[0].x / scale;
            var top = (Screen.height - Corners[0].y) / scale;
            var pw = Mathf.Abs(Corners[2].x - Corners[0].x) / scale;
            var ph = Mathf.Abs(Corners[1].y - Corners[0].y) / scale;
            // Frames of 40 units or less are treated as not laid out, and the fixed 190x190 spot
            // near the right edge is used instead.
            if (pw > 40f && ph > 40f)
                return new Rect(left, top, pw, ph);
        }
        return new Rect(w - 210f, 276f, 190f, 190f);
    }
}
