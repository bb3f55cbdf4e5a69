// Stand-in for the game's interface, kept as data: listing rows, gizmos, designators, float
// menus and the window stack are recorded so a caller can read and use them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public sealed class ListingRow
    {
        public string kind;
        public string label;
        public float value;
        public float min;
        public float max;

        public override string ToString() => kind + ": " + label + (kind == "label" || kind == "gap" ? "" : " = " + value + (kind == "slider" ? " [" + min + ".." + max + "]" : ""));
    }

    public class Listing_Standard
    {
        /// <summary>The last listing drawn, so a caller can read what a page showed.</summary>
        public static Listing_Standard Last;
        /// <summary>Values the next sliders return, in order, as if a user had dragged them.</summary>
        public static readonly Queue<float> SliderInput = new Queue<float>();
        /// <summary>Checkbox labels a user clicks on the next draw.</summary>
        public static readonly HashSet<string> CheckboxClicks = new HashSet<string>();

        public readonly List<ListingRow> Rows = new List<ListingRow>();

        public void Begin(Rect rect)
        {
            Last = this;
        }

        public void End() { }

        public void CheckboxLabeled(string label, ref bool checkOn)
        {
            if (CheckboxClicks.Remove(label))
            {
                checkOn = !checkOn;
            }
            Rows.Add(new ListingRow { kind = "checkbox", label = label, value = checkOn ? 1f : 0f });
        }

        public void Label(string label) => Rows.Add(new ListingRow { kind = "label", label = label });

        public void GapLine() => Rows.Add(new ListingRow { kind = "gap", label = "" });

        public float Slider(float val, float min, float max)
        {
            float result = SliderInput.Count > 0 ? Math.Clamp(SliderInput.Dequeue(), min, max) : val;
            Rows.Add(new ListingRow { kind = "slider", label = "", value = result, min = min, max = max });
            return result;
        }
    }

    public struct AcceptanceReport
    {
        public bool Accepted;
        public string Reason;

        public static implicit operator AcceptanceReport(bool value) => new AcceptanceReport { Accepted = value };
        public static implicit operator AcceptanceReport(string reason) => new AcceptanceReport { Accepted = false, Reason = reason };
    }

    public abstract class Gizmo
    {
        public bool disabled;
        public string disabledReason;

        public void Disable(string reason = null)
        {
            disabled = true;
            disabledReason = reason;
        }
    }

    public abstract class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public KeyBindingDef hotKey;
        public string tutorTag;

        public virtual void ProcessInput(Event ev) { }
    }

    public class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;

        /// <summary>
        /// Only toggleAction runs here, while RimWorld's Command_Toggle first runs the base command
        /// input, which plays its click sound.
        /// </summary>
        public override void ProcessInput(Event ev) => toggleAction();
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>No art here: each path gives a plain texture holding that path.</summary>
        public static T Get(string itemPath, bool reportFailure = true) => new Texture2D { path = itemPath } as T;
    }

    public static class GenUI
    {
        public static void RenderMouseoverBracket() { }
    }

    public abstract class Designator : Command
    {
        public SoundDef soundDragSustain;
        public SoundDef soundDragChanged;
        public SoundDef soundSucceeded;
        public bool useMouseIcon;

        public Map Map => Find.CurrentMap;

        public virtual bool DragDrawMeasurements => false;
        public virtual DrawStyleCategoryDef DrawStyleCategory => null;

        /// <summary>No tutorial here, so interaction is always allowed.</summary>
        protected bool CheckCanInteract() => true;

        public override void ProcessInput(Event ev) => Find.DesignatorManager.Select(this);

        /// <summary>
        /// This rejects every cell unless a subclass overrides it, while in RimWorld this method is
        /// abstract.
        /// </summary>
        public virtual AcceptanceReport CanDesignateCell(IntVec3 loc) => false;

        public virtual void DesignateSingleCell(IntVec3 c) { }

        /// <summary>Designates every cell that CanDesignateCell accepts.</summary>
        public virtual void DesignateMultiCell(IEnumerable<IntVec3> cells)
        {
            foreach (IntVec3 c in cells.Where(c => CanDesignateCell(c).Accepted).ToList())
            {
                DesignateSingleCell(c);
            }
        }

        public virtual void SelectedUpdate() { }
    }

    public abstract class Designator_Cells : Designator { }

    public sealed class DesignatorManager
    {
        public Designator SelectedDesignator;

        /// <summary>
        /// SelectedUpdate is called once here, at selection, while RimWorld calls it every frame
        /// the designator stays selected and first deselects any designator already chosen.
        /// </summary>
        public void Select(Designator des)
        {
            SelectedDesignator = des;
            des.SelectedUpdate();
        }
    }

    public abstract class Window { }

    public sealed class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public void Add(Window window) => Windows.Add(window);

        public T Last<T>() where T : Window => Windows.OfType<T>().LastOrDefault();
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }

        public void Chosen() => action?.Invoke();
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> Options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            Options = options;
        }

        /// <summary>Picks the option with that label and closes the menu, as a click does.</summary>
        public void Choose(string label)
        {
            Find.WindowStack.Windows.Remove(this);
            Options.First(o => o.Label == label).Chosen();
        }
    }
}
