using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace alleBex.BendId.Integration.Core
{
    /// <summary>
    /// Provides utility methods for working with MEP element connectors.
    /// </summary>
    internal static class ConnectorUtility
    {
        /// <summary>
        /// Get all connectors from an MEP element (Conduit or FamilyInstance).
        /// For MEPCurve-based elements, uses ConnectorManager.
        /// For FamilyInstance-based elements, uses MEPModel.ConnectorManager.
        /// Returns null if no connector manager is available.
        /// </summary>
        public static ConnectorSet GetConnectors(Element element)
        {
            if (element is Conduit conduit)
            {
                return conduit.ConnectorManager?.Connectors;
            }

            if (element is FamilyInstance fi)
            {
                return fi.MEPModel?.ConnectorManager?.Connectors;
            }

            return null;
        }

        /// <summary>
        /// Get the nearest connector to a point from an element's connectors.
        /// Returns null if element has no connectors.
        /// </summary>
        public static Connector GetNearestConnector(Element element, XYZ point)
        {
            var connectors = GetConnectors(element);
            if (connectors == null)
            {
                return null;
            }

            return connectors
                .Cast<Connector>()
                .OrderBy(connector => connector.Origin.DistanceTo(point))
                .FirstOrDefault();
        }

        /// <summary>
        /// Disconnect an element from all connected neighbors at every connector.
        /// </summary>
        public static void DisconnectAllConnections(Element element)
        {
            var connectors = GetConnectors(element);
            if (connectors == null)
            {
                return;
            }

            foreach (Connector connector in connectors)
            {
                if (!connector.IsConnected)
                {
                    continue;
                }

                // Disconnect from all connected references
                var refsCopy = new List<Connector>();
                foreach (Connector c in connector.AllRefs)
                {
                    if (c.ConnectorType == ConnectorType.End)
                    {
                        var owner = c.Owner;
                        if (owner != null && owner.Id != element.Id && !(owner is MEPSystem))
                        {
                            refsCopy.Add(c);
                        }
                    }
                }

                // Disconnect after collecting so the reference set is not modified while iterating
                foreach (var c in refsCopy)
                {
                    connector.DisconnectFrom(c);
                }
            }
        }

        /// <summary>
        /// Disconnect all connections at a specific point (endpoint) of an element.
        /// Returns list of element IDs that were disconnected.
        /// </summary>
        public static List<ElementId> DisconnectEndNeighbors(Element element, XYZ endPoint)
        {
            var disconnectedIds = new List<ElementId>();
            var connector = GetNearestConnector(element, endPoint);

            if (connector == null)
            {
                return disconnectedIds;
            }

            var refsToDisconnect = new List<Connector>();

            foreach (Connector c in connector.AllRefs)
            {
                if (c.ConnectorType == ConnectorType.End)
                {
                    var owner = c.Owner;
                    if (owner != null && owner.Id != element.Id && !(owner is MEPSystem))
                    {
                        disconnectedIds.Add(owner.Id);
                        refsToDisconnect.Add(c);
                    }
                }
            }

            // Disconnect all identified references
            foreach (var c in refsToDisconnect)
            {
                connector.DisconnectFrom(c);
            }

            return disconnectedIds;
        }
    }
}
