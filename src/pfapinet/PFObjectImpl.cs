/*
 * Wraps a native PFObject pointer and forwards each call to it, converting the type enums by
 * number, so both enums must keep the same values. getStream and clone make fresh wrappers around
 * native pointers. free releases the native object, after which the wrapper holds null.
 */
using System;

namespace pfapinet
{
    internal partial class PFObjectImpl : PFObject
    {
        unsafe public PFObjectImpl(ProtocolFilters.PFObject* pObject)
        {
            m_pObject = pObject;
        }

        public override unsafe PF_ObjectType getType()
        {
            return (PF_ObjectType)m_pObject->getType();
        }

        public override unsafe void setType(PF_ObjectType type)
        {
            m_pObject->setType((ProtocolFilters._PF_ObjectType)type);
        }

        public override unsafe bool isReadOnly()
        {
            return m_pObject->isReadOnly();
        }

        public override unsafe void setReadOnly(bool value)
        {
            m_pObject->setReadOnly(value);
        }

        public override unsafe int getStreamCount()
        {
            return m_pObject->getStreamCount();
        }

        public override unsafe PFStream getStream(int index)
        {
            ProtocolFilters.PFStream* pStream = m_pObject->getStream(index);
            // A null native stream becomes null. Each call makes a new wrapper over a stream that
            // the object still owns.
            return (pStream == null) ? null : new PFStreamImpl(pStream);
        }

        public override unsafe void clear()
        {
            m_pObject->clear();
        }

        public override unsafe PFObject clone()
        {
            // The copy is a separate native object, so the new wrapper has to be freed on its own.
            return new PFObjectImpl(m_pObject->clone());
        }

        /// <summary>
        /// Releases the native object once and forgets it, so a later Dispose or finalizer call does
        /// nothing.
        /// </summary>
        public override unsafe void free()
        {
            if (m_pObject != null)
            {
                m_pObject->free();
                m_pObject = null;
            }
        }
    };
}
