// Stand-in for BoneLib's BoneMenu: the page tree under Page.Root and its elements. Each element
// keeps its name, range, a writable Value and its callback. Setting Value only changes
// what the menu shows (the mod does that to refresh it); the host calls Press or Set to act as
// the user does in the menu, which calls the callback.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        private static Page _root = new Page("Root", null);

        private Page(string name, Page parent)
        {
            Name = name;
            Parent = parent;
        }

        public static Page Root
        {
            get { return _root; }
        }

        public string Name { get; }
        public Page Parent { get; }
        public List<Page> Children { get; } = new List<Page>();

        // In menu order; a sub-page shows here as a PageLinkElement where it was created.
        public List<Element> Elements { get; } = new List<Element>();

        // For hosts and tests that start over in one process: a new, empty root.
        public static void ResetRoot()
        {
            _root = new Page("Root", null);
        }

        public Page CreatePage(string name, Color color)
        {
            var page = new Page(name, this);
            Children.Add(page);
            Elements.Add(new PageLinkElement(name));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, callback));
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, startValue, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment,
                                        float minValue, float maxValue, Action<float> callback)
        {
            return Add(new FloatElement(name, startValue, increment, minValue, maxValue, callback));
        }

        public IntElement CreateInt(string name, Color color, int startValue, int increment,
                                    int minValue, int maxValue, Action<int> callback)
        {
            return Add(new IntElement(name, startValue, increment, minValue, maxValue, callback));
        }

        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback)
        {
            return Add(new EnumElement(name, startValue, callback));
        }

        // For the host: the first sub-page with this name, or null.
        public Page Find(string name)
        {
            return Children.Find(p => p.Name == name);
        }

        // For the host: the first element with this name, or null.
        public Element Get(string name)
        {
            return Elements.Find(e => e.ElementName == name);
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    // Value lives only on the concrete kinds: the mod looks it up by name with GetProperty, which
    // would find two if the base class had one too.
    public abstract class Element
    {
        protected Element(string name)
        {
            ElementName = name;
        }

        public string ElementName { get; }
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(string name) : base(name)
        {
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Action callback) : base(name)
        {
            _callback = callback;
        }

        public void Press()
        {
            _callback?.Invoke();
        }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, bool startValue, Action<bool> callback) : base(name)
        {
            Value = startValue;
            _callback = callback;
        }

        public bool Value { get; set; }

        public void Set(bool value)
        {
            Value = value;
            _callback?.Invoke(value);
        }

        public void Toggle()
        {
            Set(!Value);
        }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;

        public FloatElement(string name, float startValue, float increment,
                            float minValue, float maxValue, Action<float> callback) : base(name)
        {
            Value = startValue;
            Increment = increment;
            MinValue = minValue;
            MaxValue = maxValue;
            _callback = callback;
        }

        public float Value { get; set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        // The menu never goes past its range, so a set value is clamped first.
        public void Set(float value)
        {
            Value = Math.Clamp(value, MinValue, MaxValue);
            _callback?.Invoke(Value);
        }

        public void Increase()
        {
            Set(Value + Increment);
        }

        public void Decrease()
        {
            Set(Value - Increment);
        }
    }

    public class IntElement : Element
    {
        private readonly Action<int> _callback;

        public IntElement(string name, int startValue, int increment,
                          int minValue, int maxValue, Action<int> callback) : base(name)
        {
            Value = startValue;
            Increment = increment;
            MinValue = minValue;
            MaxValue = maxValue;
            _callback = callback;
        }

        public int Value { get; set; }
        public int Increment { get; }
        public int MinValue { get; }
        public int MaxValue { get; }

        public void Set(int value)
        {
            Value = Math.Clamp(value, MinValue, MaxValue);
            _callback?.Invoke(Value);
        }

        public void Increase()
        {
            Set(Value + Increment);
        }

        public void Decrease()
        {
            Set(Value - Increment);
        }
    }

    public class EnumElement : Element
    {
        private readonly Action<Enum> _callback;

        public EnumElement(string name, Enum startValue, Action<Enum> callback) : base(name)
        {
            Value = startValue;
            _callback = callback;
        }

        // The mod writes its own enum type here; the element's type is that of the start value.
        public Enum Value { get; set; }

        public void Set(Enum value)
        {
            Value = value;
            _callback?.Invoke(value);
        }

        // For the host: a value by name, as typed in a command.
        public void Set(string name)
        {
            Set((Enum)Enum.Parse(Value.GetType(), name, true));
        }

        // Steps through the declared values and wraps around, as the menu's arrow does.
        public void Next()
        {
            Array values = Enum.GetValues(Value.GetType());
            int i = Array.IndexOf(values, Value);
            Set((Enum)values.GetValue((i + 1) % values.Length));
        }
    }
}
