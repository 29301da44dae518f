using System;
using System.Runtime.InteropServices;
using System.Text;

namespace dordero
{
    internal class Bin
    {
        public static byte[] RawSerialize(object obj)
        {
            // The size comes from the marshalled layout, not the managed one, so the byte count
            // matches what ReadStruct expects.
            int rawsize = Marshal.SizeOf(obj);
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.StructureToPtr(obj, buffer, false);
            byte[] rawdata = new byte[rawsize];
            Marshal.Copy(buffer, rawdata, 0, rawsize);
            Marshal.FreeHGlobal(buffer);
            return rawdata;
        }

        /// <summary>
        ///  Byte数组转换为结构体
        /// </summary>
        public object ReadStruct(byte[] buffer, Type t)
        {
            // 锁定buffer在内存中的位置  
            GCHandle gch = GCHandle.Alloc(buffer, GCHandleType.Pinned);

            // 获取fixed之后的地址  
            IntPtr InfoPoint = gch.AddrOfPinnedObject();

            // 从该地址解析出结构体
            object MyInfo = Marshal.PtrToStructure(InfoPoint, t);

            // 将fixed之后的地址解除释放  
            gch.Free();

            return MyInfo;
        }

        /// <summary>
        ///  Byte数组转换为结构体
        /// </summary>
        public t_shieldModule[] DataToStruct(byte[] bytes, ref t_shieldRec rec)
        {
            rec = (t_shieldRec)ReadStruct(bytes, typeof(t_shieldRec));

            byte[] arry;
            t_shieldModule[] mod = new t_shieldModule[rec.ModulesCount];
            // Module entries start directly after the fixed header, so the first length byte is
            // read at the header's marshalled size.
            int startIndex = Marshal.SizeOf(typeof(t_shieldRec));
            for (int i = 0; i < rec.ModulesCount; i++)
            {
                // byte name length
                int nLength = 0;
                if (bytes.Length > startIndex)
                {
                    nLength = bytes[startIndex];
                }
                else
                {
                    // A record whose declared entry count runs past the end of the data returns
                    // null, not a partial array.
                    mod = null;
                    break;
                }
                int len = 0;
                // byte[1] + byte Length + ulong serial + byte[32] ip
                len = 1 + nLength + 8 + 32;
                arry = new byte[len];
                if (bytes.Length >= startIndex + len)
                {
                    Array.Copy(bytes, startIndex, arry, 0, len);
                }
                else
                {
                    mod = null;
                    break;
                }

                // moduleBytes 形状为byte[256]和byte[40]拼接后的结果
                byte[] moduleBytes = new byte[Marshal.SizeOf(typeof(t_shieldModule))];
                Array.Copy(arry, 0, moduleBytes, 0, 1);
                Array.Copy(arry, 1, moduleBytes, 1, nLength);
                // Copies the fixed 40-byte tail (8-byte serial plus 32-byte address) to offset 256
                // of the module buffer, after the 256-byte name area. The name bytes between
                // nLength+1 and 256 are left zero.
                Array.Copy(arry, nLength + 1, moduleBytes, 256, 40);
                mod[i] = (t_shieldModule)ReadStruct(moduleBytes, typeof(t_shieldModule));
                startIndex = startIndex + len;
            }
            return mod;
        }

        private bool CheckHeaderName(byte[] bytes)
        {
            bool bResult = false;
            byte[] headName = new byte[6];
            if (bytes.Length >= 6)
            {
                Array.Copy(bytes, 0, headName, 0, 6);
                string szHeadName = Encoding.UTF8.GetString(headName);
                // The six bytes must match exactly, so trailing padding or different case fails
                // the check.
                if (szHeadName.Equals("K2PROT"))
                {
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        ///  读取EEPROM并转换为结构体
        /// </summary>
        public t_shieldModule[] ReadEEPROM(ref t_shieldRec rec, ref byte[] bytes)
        {
            bool bRet;
            uint readLen = (uint)Marshal.SizeOf(typeof(t_shieldRec));
            bRet = Dll.LoadProtEEPROM(ref bytes, readLen);
            if (bRet)
            {
                rec = (t_shieldRec)ReadStruct(bytes, typeof(t_shieldRec));
                string szHeadName = Encoding.UTF8.GetString(rec.Head, 0, rec.Head.Length);
                if (szHeadName.Equals("K2PROT")
                    && rec.VarSize + readLen <= bytes.Length)
                {
                    // The second read fetches the header plus its variable part. The size check
                    // above makes sure it fits in the buffer the caller passed in.
                    bRet = Dll.LoadProtEEPROM(ref bytes, rec.VarSize + readLen);
                }
                else
                {
                    // A wrong header name or a variable size that would overflow the buffer
                    // returns null without parsing.
                    return null;
                }
            }
            return DataToStruct(bytes, ref rec);
        }
    }
}
