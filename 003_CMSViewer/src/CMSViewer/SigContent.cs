using System;

namespace CMSViewer
{
/// <summary>
/// Holds the content carried in a signature.
/// </summary>
public class SigContent
{
    private byte[] m_contentBytes;                        // 签名中包含的内容
    private bool m_isDigest;                             // 签名中包含的是否是摘要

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
    //是否是摘要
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
