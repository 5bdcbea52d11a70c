/*
 * Chooses which sides of two nodes a connector line joins, then gets its route. The candidates are
 * the midpoints of the node sides the line model allows, or a stored free point where a node is
 * missing. Each start and end pairing becomes a NodeConnector, and the list is sorted by straight
 * distance. When several exist, GetFitConnector rescores them with penalties for awkward approach
 * directions. The winner goes to FindLineHelper.GetRouteKeyPoint, and a route flagged IsConflict
 * may be recomputed without its offset data.
 */
using Business.BusinessModel.Model;
using Business.Enum;
using Infrastucture;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Business.Base;
using WPFMindControls.Node;
using WPFMindControls.Data;
using WPFMindControls.Layout;

namespace WPFMindControls.Line
{
	public class MindLineLayout
	{
		public static NodeConnector GetNodeConnector(MindBaseNode startNode, int lineID, bool shouldFindBestWay = false)
		{
			FlowChartLineModel line = startNode.GetLineData(lineID);
			NodeConnector conn = GetNodeConnector(startNode, line, shouldFindBestWay);
			return conn;
		}
		/// <summary>
		/// Uses a fresh line model, so both ends may use any side. The winner is copied into a new
		/// connector before routing, which drops its nodes and restores its straight distance. On a
		/// conflict, the constraint and points are cleared and routing runs once more. Returns an
		/// empty list when startNode is null, when no pairing exists, or when an exception is
		/// logged.
		/// </summary>
		public static List<Point> TestGetLineKeyPoints(MindBaseNode startNode, MindBaseNode endNode)
		{
			List<Point> points = new List<Point>();

			try
			{
				if (startNode != null)
				{
					FlowChartLineModel line = new FlowChartLineModel();
					bool hasPos = line.StartPosType != PointInNodeType.eNone && line.EndPosType != PointInNodeType.eNone;
					bool hasOffset = line.offSet != null && line.offSet.Count > 0;

					List<NodeConnector> conns = GetConnectorsOrderListByDistance(startNode, endNode, line);
					if (conns.Count > 0)
					{
						NodeConnector finalConn = conns[0];
						if (conns.Count > 1)
						{
							//离最近的连接点为startPoint的点
							finalConn = GetFitConnector(conns);
						}
						finalConn = new NodeConnector(finalConn.StartPoint, finalConn.EndPoint);
						CalculateNodeConnector(finalConn);
						if (finalConn.IsConflict)
						{
							finalConn.Constraint = null;
							finalConn.Points = null;
							CalculateNodeConnector(finalConn);
						}
						return finalConn.Points;
					}
				}
			}
			catch (Exception exp)
			{
				Logger.LogException("获取线条路径失败", exp);
			}
			return points;
		}

		/// <summary>
		/// node is the start unless the line begins at an information board; in that case node is
		/// the end, and the start comes from the stored fPoint. The end node is looked up by eID
		/// from the root. It stays null for an information-board end or an empty eID. A null node
		/// routes the stored free coordinates directly. Returns null when no connector is built or
		/// an exception is logged.
		/// </summary>
		public static NodeConnector GetNodeConnector(MindBaseNode node, FlowChartLineModel line, bool shouldFindBestWay = false)
		{
			try
			{
				NodeConnector finalConn = null;

				if (node != null)
				{
					MindBaseNode startNode = null;
					MindBaseNode endNode = null;

					if (line.StartPosType != PointInNodeType.eInformationBoard)
					{
						startNode = node;
						if (line.EndPosType != PointInNodeType.eInformationBoard)
						{
							if (!string.IsNullOrEmpty(line.eID))
								endNode = node.GetRootNode().GetNodeByModelIdentifier(line.eID);
						}
					}
					else
					{
						endNode = node;
					}

					bool hasPos = line.StartPosType != PointInNodeType.eNone && line.EndPosType != PointInNodeType.eNone && line.StartPosType != PointInNodeType.eInformationBoard && line.EndPosType != PointInNodeType.eInformationBoard;
					// True when the line has no offset entries, so !hasOffset below means offsets
					// exist and are copied into Constraint.
					bool hasOffset = line.offSet == null || !(line.offSet.Count > 0);

					bool BreakByOffsetPos = false;
					// BreakByOffsetPos becomes true when there are fewer than three entries, or
					// when the first two no longer equal the current start and end side values.
					// For example, entries {2, 4, …} with StartPosType at 2 and EndPosType at 4
					// leave it false, while swapped ends set it true.
					if (line.offSet != null)
					{
						if (line.offSet.Count < 3)
						{
							BreakByOffsetPos = true;
						}
						else if (line.offSet[0] == (int)line.StartPosType && line.offSet[1] == (int)line.EndPosType)
						{
							BreakByOffsetPos = false;//排除不需要变化
						}
						else
						{
							BreakByOffsetPos = true;
						}
					}

					List<NodeConnector> conns = GetConnectorsOrderListByDistance(startNode, endNode, line);

					if (conns.Count > 0)
					{
						finalConn = conns[0];
						if (conns.Count > 1)
						{
							//离最近的连接点为startPoint的点
							finalConn = GetFitConnector(conns);
						}

						if (!hasOffset)
						{
							//有偏移则和偏移点保持一致
							finalConn.Constraint = line.LineOffset.offset;
						}

						CalculateNodeConnector(finalConn);
						// A retry clears line.offSet on the caller's model and calls again without
						// shouldFindBestWay. With no offsets, BreakByOffsetPos stays false and
						// hasOffset is true, so recursion stops after one level.
						if (!finalConn.IsConflict)
							return finalConn;
						else if (BreakByOffsetPos || ((!hasOffset && !hasPos) & shouldFindBestWay))
						{
							//当偏移位置没有，而且线条端点有调换的情况下，方式是来源于错误的拖动方式导致
							//优选最短的情况
							line.offSet = null;

							return GetNodeConnector(node, line);
						}
						else
							return finalConn;
					}
				}
				else
				{//自由模式存储的坐标转换
					finalConn = new NodeConnector(new ConnectPoint(line.fPoint.X, line.fPoint.Y, PointInNodeType.eNone), new ConnectPoint(line.ePoint.X, line.ePoint.Y, PointInNodeType.eNone));
					if (line.offSet != null)
					{
						finalConn.Constraint = line.LineOffset.offset;
					}
					CalculateNodeConnector(finalConn);
					return finalConn;
				}
			}
			catch (Exception exp)
			{
				Logger.LogException("获取线条路径失败", exp);
			}
			return null;
		}

		/// <summary>
		/// These are the weights for GetFitConnector. A side point is pushed 50 outward when a
		/// pairing is boxed. Ends closer than 15 across their facing axis cost 10000. Each axis
		/// whose box exceeds the ends' span costs 15.
		/// </summary>
		static double FitStraightDis = 50;
		static double LimitStraightDis = 15;
		static double FitPunishDis = 15;
		static double LimitPunishDis = 10000;
		private static void CalculateNodeConnector(NodeConnector conn)
		{
			FindLineHelper.GetRouteKeyPoint(conn);
		}

		/// <summary>
		/// Score is straight distance plus penalties, and the lowest score wins. Example: with the
		/// start's right side at (300,0) and the end's left side at (100,0), the box's X runs from
		/// 50 to 350. Its width of 300 exceeds the offset of 200, so the score goes from 200 to
		/// 215. The same sides at (100,0) and (300,0) stay at 200. Scores overwrite Distance on the
		/// connectors. OrderBy is stable, so ties keep the earlier order.
		/// </summary>
		private static NodeConnector GetFitConnector(List<NodeConnector> connectors)
		{
			foreach (NodeConnector conn in connectors)
			{
				double fitLeft = double.MaxValue;
				double fitRight = 0;
				double fitTop = double.MaxValue;
				double fitBottom = 0;
				ConnectPoint startPoint = conn.StartPoint;
				ConnectPoint endPoint = conn.EndPoint;
				GetEdgeByConnectPoint(startPoint, ref fitLeft, ref fitRight, ref fitTop, ref fitBottom);
				GetEdgeByConnectPoint(endPoint, ref fitLeft, ref fitRight, ref fitTop, ref fitBottom);

				double fitWidth = fitRight - fitLeft;
				double fitheight = fitBottom - fitTop;
				double offX = Math.Abs(startPoint.X - endPoint.X);
				double offY = Math.Abs(startPoint.Y - endPoint.Y);


				//距离加权重
				double distance = conn.Distance;
				if (offX < LimitStraightDis && (endPoint.Type == PointInNodeType.eLeft || endPoint.Type == PointInNodeType.eRight))
				{
					//接口上下方向靠近
					distance += LimitPunishDis;
				}
				else if (offY < LimitStraightDis && (endPoint.Type == PointInNodeType.eTop || endPoint.Type == PointInNodeType.eBottom))
				{
					//接口左右方向靠近
					distance += LimitPunishDis;
				}
				else
				{
					if (offX < fitWidth)
					{
						distance += FitPunishDis;
					}

					if (offY < fitheight)
					{
						distance += FitPunishDis;
					}
				}

				conn.SetDistance(distance);
			}

			//根据直线距离点算法找出最适合连接的点

			connectors = connectors.OrderBy(s => s.Distance).ToList();

			return connectors[0];
		}

		/// <summary>
		/// Widens the box to include the point, then pushes out only the edge the point faces by
		/// FitStraightDis. eNone and other types add just the point.
		/// </summary>
		private static void GetEdgeByConnectPoint(ConnectPoint point, ref double left, ref double right, ref double top, ref double bottom)
		{
			left = Math.Min(point.X, left);
			top = Math.Min(point.Y, top);
			right = Math.Max(point.X, right);
			bottom = Math.Max(point.Y, bottom);

			switch (point.Type)
			{
				case PointInNodeType.eLeft:
					left = Math.Min(point.X - FitStraightDis, left);
					break;
				case PointInNodeType.eTop:
					top = Math.Min(point.Y - FitStraightDis, top);
					break;
				case PointInNodeType.eRight:
					right = Math.Max(point.X + FitStraightDis, right);
					break;
				case PointInNodeType.eBottom:
					bottom = Math.Max(point.Y + FitStraightDis, bottom);
					break;
				default:

					break;
			}
		}

		/// <summary>
		/// The candidates are the midpoints of the four edges of ContentRect. eNone yields all four
		/// and a single side yields that one. Any other type, or a null node, yields an empty list,
		/// which leaves no connectors from that end.
		/// </summary>
		private static List<ConnectPoint> GetConnectPointForNode(MindBaseNode node, PointInNodeType type)
		{
			List<ConnectPoint> points = new List<ConnectPoint>();
			if (node != null)
			{
				Rect nodeContentRect = node.ContentRect;
				ConnectPoint left = new ConnectPoint(nodeContentRect.X, nodeContentRect.Y + nodeContentRect.Height / 2, PointInNodeType.eLeft);
				ConnectPoint top = new ConnectPoint(nodeContentRect.X + nodeContentRect.Width / 2, nodeContentRect.Y, PointInNodeType.eTop);
				ConnectPoint right = new ConnectPoint(nodeContentRect.Right, nodeContentRect.Y + nodeContentRect.Height / 2, PointInNodeType.eRight);
				ConnectPoint bottom = new ConnectPoint(nodeContentRect.X + nodeContentRect.Width / 2, nodeContentRect.Bottom, PointInNodeType.eBottom);

				switch (type)
				{
					case PointInNodeType.eNone:
						points = new List<ConnectPoint>()
						{
							 left,top,right,bottom
						};
						break;
					case PointInNodeType.eLeft:
						points = new List<ConnectPoint>()
						{
							 left
						};
						break;
					case PointInNodeType.eTop:
						points = new List<ConnectPoint>()
						{
							top
						};
						break;
					case PointInNodeType.eRight:
						points = new List<ConnectPoint>()
						{
							right
						};
						break;
					case PointInNodeType.eBottom:
						points = new List<ConnectPoint>()
						{
							bottom
						};
						break;
					default:

						break;
				}
			}
			return points;
		}
		/// <summary>
		/// Returns an empty list when both nodes are null. A missing node is replaced by the stored
		/// free point with type eNone. Up to 4 × 4 = 16 pairings arise when both ends allow any
		/// side. With three or more offset entries, an end of type eNone takes the side saved in
		/// LineOffset.
		/// </summary>
		private static List<NodeConnector> GetConnectorsOrderListByDistance(MindBaseNode startNode, MindBaseNode endNode, FlowChartLineModel line)
		{
			List<ConnectPoint> startPoints = new List<ConnectPoint>();
			List<ConnectPoint> endPoints = new List<ConnectPoint>();
			List<NodeConnector> connectors = new List<NodeConnector>();

			if (startNode != null || endNode != null)
			{
				PointInNodeType startType = line.StartPosType;
				PointInNodeType endType = line.EndPosType;

				if (line.offSet != null && line.offSet.Count >= 3)
				{
					if (startType == PointInNodeType.eNone)
					{
						//根据操作前的位置获取连接类型
						startType = line.LineOffset.fPos;
					}

					if (endType == PointInNodeType.eNone)
					{
						endType = line.LineOffset.ePos;
					}
				}

				if (startNode != null)
				{
					startPoints = GetConnectPointForNode(startNode, startType);
				}
				else
				{
					startPoints.Add(new ConnectPoint(line.fPoint.X, line.fPoint.Y, PointInNodeType.eNone));
				}

				if (endNode != null)
				{
					endPoints = GetConnectPointForNode(endNode, endType);
				}
				else
				{
					endPoints.Add(new ConnectPoint(line.ePoint.X, line.ePoint.Y, PointInNodeType.eNone));
				}

				foreach (ConnectPoint start in startPoints)
				{
					foreach (ConnectPoint end in endPoints)
					{
						NodeConnector conn = new NodeConnector(start, end);
						conn.SourceNode = startNode;
						conn.TargetNode = endNode;
						connectors.Add(conn);
					}
				}

				if (connectors.Count > 1)
				{
					//根据距离升序排
					connectors = connectors.OrderBy(s => s.Distance).ToList();
				}
			}
			return connectors;
		}
	}

	public class NodeConnector
	{
		public ConnectPoint StartPoint { get; set; }
		public ConnectPoint EndPoint { get; set; }
		public List<Point> Points { get; set; }
		public MindBaseNode SourceNode { get; set; }
		public MindBaseNode TargetNode { get; set; }

		public PointInNodeType StartPointType { get { return StartPoint.Type; } }
		public PointInNodeType EndPointType { get { return EndPoint.Type; } }

		public bool IsCustom { get; set; }

		public double Distance { get; private set; }

		public bool IsConflict { get; set; }

		public NodeConnector(ConnectPoint startPoint, ConnectPoint endPoint)
		{
			StartPoint = startPoint;
			EndPoint = endPoint;
			// Straight distance, for example 5 from (0,0) to (3,4). SetDistance may later replace
			// it with a weighted score.
			Distance = Math.Sqrt(Math.Pow(startPoint.X - endPoint.X, 2) + Math.Pow(startPoint.Y - endPoint.Y, 2));
		}

		public void SetDistance(double distance)
		{
			Distance = distance;
		}

		public List<MindBaseNode> GetAllNodes()
		{
			List<MindBaseNode> nodes = new List<MindBaseNode>();

			if (SourceNode != null)
				nodes.Add(SourceNode);

			if (TargetNode != null)
				nodes.Add(TargetNode);

			return nodes;
		}

		/// <summary>
		/// Falls back to a straight segment between the two ends until a route is stored.
		/// GetBreakPoint returns Points as it is, which may be null.
		/// </summary>
		public List<Point> GetPoints()
		{
			if (Points != null)
				return Points;
			return new List<Point>() { StartPoint.ToPoint(), EndPoint.ToPoint() };
		}

		public List<Point> GetBreakPoint()
		{
			return Points;
		}
		/// <summary>
		/// 折点约束条件
		/// </summary>
		public List<int> Constraint { get; set; }
	}
}
