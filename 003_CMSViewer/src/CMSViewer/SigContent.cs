using System;

namespace CMSViewer
{
/// <summary>
/// Holds the content carried in a signature.
/// </summary>
public class SigContent
{
    private byte[] m_contentBytes;                        // the content carried in the signature
    private bool m_isDigest;                             // whether the signature carries a digest

    public Byte[] ContentBytes
    {
        get
        {
            return m_contentBytes;
        }
        set
        {
            m_contentBytes = value;
        }
    }
    //whether the content is a digest
    public bool IsDigest
    {
        get
        {
            return  m_isDigest;
        }
        set
        {
            m_isDigest = value;
        }
    }
  }
}
