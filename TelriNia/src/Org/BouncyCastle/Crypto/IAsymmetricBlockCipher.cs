namespace Org.BouncyCastle.Crypto
{
	/// <summary>
	/// base interface for a public/private key block cipher.
	/// </summary>
	public interface IAsymmetricBlockCipher
	{
	    /// <summary>
	    /// The name of the algorithm for this cipher.
	    /// </summary>
	    string AlgorithmName { get; }

	    /// <summary>
	    /// initialise the cipher.
	    /// </summary>
	    /// <param name="forEncryption">if true the cipher is initialised for encryption,<br/>
	    /// if false for decryption.</param>
	    /// <param name="parameters">the key and other data required by the cipher.</param>
	    void Init(bool forEncryption, ICipherParameters parameters);

	    /// <returns>the maximum size of the input block this cipher can encrypt.</returns>
	    int GetInputBlockSize();

	    /// <returns>the maximum size of the output block this cipher can
	    /// produce.</returns>
	    int GetOutputBlockSize();

	    /// <summary>
	    /// process a block.
	    /// </summary>
	    /// <param name="inBuf">the input data.</param>
	    /// <param name="inOff">offset into the inBuf array the data starts at.</param>
	    /// <param name="inLen">the length of data to be processed.</param>
	    /// <exception cref="InvalidCipherTextException">the input block was not the correct length for decryption.</exception>
	    /// <returns>the resulting data after the processing.</returns>
	    byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
	}
}
