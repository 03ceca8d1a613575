/*
 * The sketch tools on offer, with None meaning no tool is chosen.
 */
namespace WoTFileReader.Replay;
public enum SketchTool { None, Move, Pen, Line, Eraser, Text, Measure }
