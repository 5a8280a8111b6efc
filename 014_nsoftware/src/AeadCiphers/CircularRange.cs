/*
 * Tracks an inclusive integer range that may wrap around, with an empty flag that SetRange or
 * SetEnd clears and Clear sets.
 */
namespace AeadCiphers
{
internal class CircularRange
{
	private int _start;
	private int _end;

	private bool _empty = true;

internal void SetRange(int start, int end) {
  _start = start;
  _end = end;
  _empty = false;
}

internal bool IsEmpty() {
  return _empty;
}

internal void Clear() {
  _start = 0;
  _end = 0;
  _empty = true;
}

internal void SetEnd(int end) {
  _end = end;
  _empty = false;
}

internal bool Contains(int value) {
  if(_empty) return false;
  if(_start == _end) return value == _start;
  if(_end > _start) return value >= _start && !(value > _end);
  // End below start means the range wraps: start 8, end 2 holds 9 and 1 but not 5.
  return value <= _end || !(value < _start);
}

}
}
