namespace Pathfinding {
	/// <summary>A node of a navigation graph. The crossing code only names it.</summary>
	public class GraphNode { }
}

// Namespaces that the crossing code imports and that hold nothing it uses.
namespace Pathfinding.Collections { }
namespace Pathfinding.Drawing.Text { }
namespace Pathfinding.ECS.NavmeshUpdates { }
namespace Pathfinding.ECS.Recast { }
namespace Pathfinding.ECS.RVO { }
namespace Pathfinding.RVO { }
namespace Pathfinding.Util { }
