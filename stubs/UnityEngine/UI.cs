// Stand-in for the Unity engine: UI text, canvas groups and the inspector's header attribute.
using System;

namespace UnityEngine {
  public class CanvasGroup : Behaviour {
    public float alpha = 1;
  }

  public class HeaderAttribute : Attribute {
    public HeaderAttribute(string header) {}
  }
}

namespace UnityEngine.UI {
  public class Text : Behaviour {
    public string text = string.Empty;
  }
}
