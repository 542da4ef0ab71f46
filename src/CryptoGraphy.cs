/*
 * Holds a fixed built-in Rijndael key, used only to wrap handshake material, plus KEYCOUNT session
 * keys. MakeInitPacket generates fresh session keys and returns them wrapped under the fixed key.
 * Initialize unwraps the peer's material and XORs it into the local keys, so two ends that
 * exchange init packets hold identical keys. Encrypt and Decrypt then pick a key slot from
 * separate send and receive counters modulo KEYCOUNT, advancing the counter on each message.
 * MakeInitPacket must run before Initialize, Encrypt or Decrypt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace NetworkLibrary
{
    public class CryptoGraphy
    {
        /// <summary>
        /// The key and IV in each slot take KEYLEN + BLOCKLEN = 48 bytes of handshake material.
        /// That gives 480 bytes for ten slots.
        /// </summary>
        public const int    KEYCOUNT    = 10;
        public const int    KEYLEN      = 32;
        public const int    BLOCKLEN    = 16;

        /// <summary>
        /// Becomes true only after Initialize succeeds.
        /// </summary>
        private bool bInitialized;


        // normal

        private RijndaelManaged m_rijndaelNormal;

        /// <summary>
        /// Unwraps init packets in Initialize using the fixed key.
        /// </summary>
        private ICryptoTransform m_decryptorNormal;

        // crypto

        private RijndaelManaged[] m_rijndael;

        private ICryptoTransform[] m_encryptor;

        private ICryptoTransform[] m_decryptor;

        /// <summary>
        /// Receive counter. Decrypt and IncreaseReceiveSeed advance it.
        /// </summary>
        private int   m_seedRcv;

        /// <summary>
        /// Send counter. Both Encrypt overloads advance it, wrapping to zero at int.MaxValue.
        /// </summary>
        private int   m_seedSnd;

        ~CryptoGraphy()
        {
            if( m_rijndaelNormal != null )
            {
                m_rijndaelNormal.Clear();
            }
            m_rijndaelNormal = null;

            if( m_decryptorNormal != null )
            {
                m_decryptorNormal.Dispose();
            }
            m_decryptorNormal = null;


            if( m_rijndael != null )
            {
                for( int i = 0; i < m_rijndael.Length; i++ )
                {
                    if( m_rijndael[i] != null )
                    {
                        m_rijndael[i].Clear();
                    }
                    m_rijndael[i] = null;
                }
            }

            if( m_encryptor != null )
            {
                for( int i = 0; i < m_encryptor.Length; i++ )
                {
                    if( m_encryptor[i] != null )
                    {
                        m_encryptor[i].Dispose();
                    }
                    m_encryptor[i] = null;
                }
            }

            if( m_decryptor != null )
            {
                for( int i = 0; i < m_decryptor.Length; i++ )
                {
                    if( m_decryptor[i] != null )
                    {
                        m_decryptor[i].Dispose();
                    }
                    m_decryptor[i] = null;
                }
            }

            m_rijndael = null;
            m_encryptor = null;
            m_decryptor = null;
        }

        /// <summary>
        /// Derives the fixed key and IV from index-based formulas, so every instance on either end
        /// builds the same bytes. The session slots stay empty until MakeInitPacket fills them.
        /// </summary>
        public CryptoGraphy()
        {
            bInitialized = false;

            m_rijndaelNormal = new RijndaelManaged();
            byte[] key = new byte[m_rijndaelNormal.Key.Length];
            byte[] IV = new byte[m_rijndaelNormal.IV.Length];

            for( int i = 0; i < key.Length; i++ )
            {
                key[i] = (byte)( ( i * 6546546 % 35668 + 4512616 ) / 56 - i );
            }

            for( int i = 0; i < IV.Length; i++ )
            {
                IV[i] = (byte)( ( i * 465465 % 36332 + 78568 ) / 37 - i );
            }

            m_rijndaelNormal.Key = key;
            m_rijndaelNormal.IV = IV;


            m_decryptorNormal = m_rijndaelNormal.CreateDecryptor();


            m_rijndael = new RijndaelManaged[KEYCOUNT];
            m_encryptor = new ICryptoTransform[KEYCOUNT];
            m_decryptor = new ICryptoTransform[KEYCOUNT];
        }

        public bool IsInitialized()
        {
            return bInitialized;
        }

        /// <summary>
        /// Fills each slot with a new random key (32 bytes) and IV (16 bytes), giving 480 bytes.
        /// These are encrypted under the fixed key; with PKCS7 padding, an aligned input gains a
        /// full block, so the result is 496 bytes, the size Initialize checks for. Calling it again
        /// replaces all slots.
        /// </summary>
        public byte[] MakeInitPacket()
        {
            List<byte> key = new List<byte>();

            for( int i = 0; i < KEYCOUNT; i++ )
            {
                m_rijndael[i] = new RijndaelManaged();
                m_rijndael[i].GenerateKey();
                m_rijndael[i].GenerateIV();

                key.AddRange( m_rijndael[i].Key );
                key.AddRange( m_rijndael[i].IV );
            }

            ICryptoTransform encryptor = m_rijndaelNormal.CreateEncryptor();
            byte[] ret = encryptor.TransformFinalBlock( key.ToArray(), 0, key.Count );

            encryptor.Dispose();

            return ret;
        }

        public bool Initialize( byte[] initPacket )
        {
            if( initPacket == null || initPacket.Length == 0 || initPacket.Length != 48 * KEYCOUNT + BLOCKLEN )
            {
                return false;
            }

            try
            {
                // Once the padding is removed, 480 bytes remain. Slot i reads its key from offset
                // i*48 and its IV from i*48+32. Example: slot 2 uses bytes 96–127 for the key and
                // 128–143 for the IV.
                initPacket = m_decryptorNormal.TransformFinalBlock( initPacket, 0, initPacket.Length );
            }
            catch( CryptographicException )
            {
                return false;
            }

            for( int i = 0; i < KEYCOUNT; i++ )
            {
                byte[] key = m_rijndael[i].Key;
                for( int j = 0; j < key.Length; j++ )
                {
                    // XOR is symmetric, so each end mixing the other's material into its own ends
                    // with the same result.
                    key[j] = (byte)( key[j] ^ initPacket[i * 48 + j] );
                }

                byte[] IV = m_rijndael[i].IV;
                for( int j = 0; j < IV.Length; j++ )
                {
                    IV[j] = (byte)( IV[j] ^ initPacket[i * 48 + KEYLEN + j] );
                }

                m_rijndael[i].Key = key;
                m_rijndael[i].IV = IV;
            }

            // Both counters restart, so the first message in each direction uses slot 0.
            m_seedSnd = 0;
            m_seedRcv = 0;

            bInitialized = true;

            return true;
        }

        /// <summary>
        /// Encrypts the whole array with slot m_seedSnd % KEYCOUNT (example: a counter of 13 uses
        /// slot 3). It returns null if the slot is empty or encryption throws, and in that case the
        /// counter does not advance.
        /// </summary>
        public byte[] Encrypt( byte[] spacket )
        {
            if( m_rijndael[m_seedSnd % KEYCOUNT] == null )
            {
                return null;
            }

            try
            {
                ICryptoTransform encryptor = m_rijndael[m_seedSnd % KEYCOUNT].CreateEncryptor();
                spacket = encryptor.TransformFinalBlock( spacket, 0, spacket.Length );
                encryptor.Dispose();
            }
            catch( CryptographicException )
            {
                return null;
            }

            m_seedSnd++;
            if( m_seedSnd == int.MaxValue )
            {
                m_seedSnd = 0;
            }

            return spacket;
        }

        /// <summary>
        /// 오프셋에 따라 연산하되 오프셋 이후의 바이트만 암호화합니다.
        /// </summary>
        public byte[] Encrypt( byte[] spacket, int offset )
        {
            if( m_rijndael[m_seedSnd % KEYCOUNT] == null )
            {
                return null;
            }

            try
            {
                ICryptoTransform encryptor = m_rijndael[m_seedSnd % KEYCOUNT].CreateEncryptor();
                // Only the bytes after offset are encrypted and padded.
                spacket = encryptor.TransformFinalBlock( spacket, offset, spacket.Length - offset );
                encryptor.Dispose();
            }
            catch( CryptographicException )
            {
                return null;
            }

            // The first offset bytes of the result are left zero for the caller's length header.
            // The input's own leading bytes are not copied over.
            byte[] ret = new byte[spacket.Length + offset];
            spacket.CopyTo( ret, offset );

            m_seedSnd++;
            if( m_seedSnd == int.MaxValue )
            {
                m_seedSnd = 0;
            }

            return ret;
        }

        /// <summary>
        /// Rejects bodies whose length is not a multiple of 16 and decrypts with slot m_seedRcv %
        /// KEYCOUNT. The counter advances only when decryption succeeds.
        /// </summary>
        public byte[] Decrypt( byte[] spacket )
        {
            if( spacket.Length % BLOCKLEN != 0 )
            {
                return null;
            }

            if( m_rijndael[m_seedSnd % KEYCOUNT] == null )
            {
                return null;
            }

            try
            {
                ICryptoTransform decryptor = m_rijndael[m_seedRcv % KEYCOUNT].CreateDecryptor();
                spacket = decryptor.TransformFinalBlock( spacket, 0, spacket.Length );
                decryptor.Dispose();
            }
            catch( CryptographicException )
            {
                return null;
            }

            m_seedRcv++;
            if( m_seedRcv == int.MaxValue )
            {
                m_seedRcv = 0;
            }

            return spacket;
        }

        /// <summary>
        /// Advances the receive counter without decrypting, to stay in step with the sender when a
        /// message is discarded unread. Unlike Decrypt, it does not wrap at int.MaxValue.
        /// </summary>
        public void IncreaseReceiveSeed()
        {
            m_seedRcv++;
        }
    }
}
