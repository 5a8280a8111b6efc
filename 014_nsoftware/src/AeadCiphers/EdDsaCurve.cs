/*
 * Validates an EdDSA curve id at construction: only 3, 4, 5 and 6 are accepted, and any other id
 * throws error 280.
 */
namespace AeadCiphers
{
	internal class EdDsaCurve
	{
		private int _curveId;

		public EdDsaCurve(int curveId)
		{
			if (curveId != 3 && curveId != 4 && curveId != 5 && curveId != 6)
			{
				throw new EngineException(280, "Invalid EdDSA algorithm.");
			}

			_curveId = curveId;
		}

		public int GetCurveId()
		{
			return _curveId;
		}
	} // EdDSAParameters
}
