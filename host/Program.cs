// The start: does the engine's part. It builds each scene's objects with the names, components and inspector
// fields that the scripts use, loads SeverScene, and runs frames (about 30 a second) while it reads typed
// commands from standard input, one a line, until the input ends. See README.md for the commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using SerialPortUtility;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

static class Program {
    static void Main() {
        Engine.AddScene("SeverScene", BuildServerScene);
        Engine.AddScene("ClientScene", BuildClientScene);
        Engine.Init(typeof(ClientTcp).Assembly);
        SceneManager.LoadScene("SeverScene");

        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        DateTime waitUntil = DateTime.MinValue;
        while (!Engine.QuitRequested) {
            DateTime frameStart = DateTime.UtcNow;
            Engine.Frame();
            if (frameStart >= waitUntil) {
                if (lines.TryTake(out string line)) {
                    waitUntil = frameStart.AddSeconds(Command(line.Trim()));
                } else if (lines.IsCompleted) {
                    break;
                }
            }
            int rest = 33 - (int)(DateTime.UtcNow - frameStart).TotalMilliseconds;
            if (rest > 0) Thread.Sleep(rest);
        }
        Environment.Exit(0);
    }

    // Runs one typed command; returns the seconds to let frames run before the next one.
    static double Command(string line) {
        string[] w = line.Split(new[] { ' ' }, 3);
        try {
            switch (w[0]) {
                case "": return 0;
                case "set": Set(Object(w[1]), w.Length > 2 ? w[2] : ""); return 0;
                case "call": Call(Object(w[1]), w[2]); return 0;
                case "gui": Engine.ClickGui(line.Substring(4)); return 0;
                case "mouse": Input.mousePosition = new Vector3(Number(w[1]), Number(w[2]), 0); return 0;
                case "wait": return Number(w[1]);
                case "show": Show(); return 0;
                case "save": Save(Object(w[1]), w[2]); return 0;
            }
            Console.WriteLine("unknown command: " + line);
        } catch (Exception e) {
            Console.WriteLine(line + ": " + e.Message);
        }
        return 0;
    }

    static GameObject Object(string path) {
        GameObject go = Engine.FindPath(path);
        if (go == null) throw new ArgumentException("no object " + path);
        return go;
    }

    static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    static void Set(GameObject go, string value) {
        if (go.GetComponent<InputField>() is InputField input) {
            input.text = value;
        } else if (go.GetComponent<Toggle>() is Toggle toggle) {
            toggle.isOn = bool.Parse(value);
        } else if (go.GetComponent<Dropdown>() is Dropdown dropdown) {
            dropdown.value = int.Parse(value);
        } else {
            throw new ArgumentException("nothing to set");
        }
    }

    // What a button's On Click or an event trigger does: a public method of a component, or of the object.
    static void Call(GameObject go, string methodAndArg) {
        string[] w = methodAndArg.Split(new[] { ' ' }, 2);
        foreach (object target in Targets(go)) {
            foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)) {
                ParameterInfo[] ps = m.GetParameters();
                if (m.Name != w[0] || ps.Length != w.Length - 1) continue;
                object[] args = ps.Length == 0 ? null : new[] { Convert.ChangeType(w[1], ps[0].ParameterType, CultureInfo.InvariantCulture) };
                Engine.Run(() => m.Invoke(target, args));
                return;
            }
        }
        throw new ArgumentException("no method " + w[0]);
    }

    static IEnumerable<object> Targets(GameObject go) {
        foreach (Component c in go.GetComponents<Component>()) yield return c;
        yield return go;
    }

    static void Show() {
        foreach (Component c in Engine.ShownTexts()) {
            string text = c is Text t ? t.text : ((InputField)c).text;
            Console.WriteLine(Engine.PathOf(c.gameObject) + ": " + Engine.Escape(text));
        }
        foreach (string label in Engine.GuiButtons) Console.WriteLine("gui: " + Engine.Escape(label));
    }

    static void Save(GameObject go, string file) {
        Texture2D texture = go.GetComponent<RawImage>().texture as Texture2D;
        if (texture == null) throw new ArgumentException("no picture");
        File.WriteAllBytes(file, texture.EncodeToJPG());
    }

    static GameObject Obj(string name, Transform parent, bool active = true) {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    static T Add<T>(string name, Transform parent) where T : Component, new() {
        return Obj(name, parent).AddComponent<T>();
    }

    static Button ButtonWithText(string name, Transform parent, string label) {
        Button button = Add<Button>(name, parent);
        button.gameObject.AddComponent<Image>();
        Add<Text>("Text", button.transform).text = label;
        return button;
    }

    // The parts that both scenes' canvases hold; the canvas is the screen's size.
    static Transform Canvas(string name) {
        GameObject canvas = Obj(name, null);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        Transform c = canvas.transform;
        Add<Image>("Panel", c);
        Add<Text>("TextHost", c);
        Add<Text>("TextMessage", c);
        Dropdown dropdown = Add<Dropdown>("DropdownIP", c);
        dropdown.captionText = Add<Text>("Label", dropdown.transform);
        Add<InputField>("InputFieldPortNo", c);
        Add<InputField>("InputFieldRec", c);
        Transform menu = Obj("PanelMenu", c, false).transform;
        menu.gameObject.AddComponent<Image>();
        Add<Text>("Text", menu).text = "Menu";
        return c;
    }

    static void BuildServerScene() {
        Transform c = Canvas("Canvas");
        ButtonWithText("ButtonStart", c, "Start");
        RawImage rawImage = Obj("RawImage", c, false).AddComponent<RawImage>();
        Button buttonCamera = ButtonWithText("ButtonCamera", c, "On Camera");
        Button buttonSound = ButtonWithText("ButtonSound", c, "Change MIC");
        Transform usb = Obj("Panel_USB", c, false).transform;
        Add<InputField>("InputFieldVendorID", usb);
        Add<InputField>("InputFieldProductID", usb);
        Add<Toggle>("ToggleAuto", usb);
        ButtonWithText("ButtonSet", usb, "Set");
        ButtonWithText("ButtonOpen", usb, "Open");
        Panel_SelectFile panel = Add<Panel_SelectFile>("Panel_SelectFile", c);
        panel.scrollView_Files = Add<Scroll_Files>("Scroll_Files", panel.transform);
        c.gameObject.AddComponent<ServerTcp>();

        MyWebCamera camera = Add<MyWebCamera>("MyWebCamera", null);
        camera.rawImage = rawImage;
        camera.buttonCamera = buttonCamera.gameObject;
        My_Sound sound = Add<My_Sound>("My_Sound", null);
        sound.gameObject.AddComponent<AudioSource>();
        sound.button_sound = buttonSound;
        Add<SerialPortUtilityPro>("SeirialPortObj", null);
        Add<My_USB>("My_USB", null);
    }

    static void BuildClientScene() {
        Transform c = Canvas("Canvas_C");
        Add<InputField>("InputFieldTargetIP", c);
        Add<InputField>("InputFieldSnd", c);
        ButtonWithText("ButtonConnect", c, "Connect");
        Obj("RawImage", c, false).AddComponent<RawImage>();
        c.gameObject.AddComponent<ClientTcp>();
    }
}
