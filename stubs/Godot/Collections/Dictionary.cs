// Stand-in for the Godot engine: the Dictionary that a ray query answers with.
namespace Godot.Collections;

public class Dictionary : System.Collections.Generic.Dictionary<string, Variant> { }
