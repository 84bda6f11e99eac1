/*
 * Exposes a server-side object that remoting clients call by reference to store, measure, read
 * back and delete uploaded files under an Upload folder in the application's startup directory,
 * and to build database connection strings from Sys.XML. Every file operation first resolves the
 * caller's name with InFolder, so it only acts inside that folder. SetMessage sends text through
 * the Cache singleton to whichever IObserver was last passed to Cache.Attach. Attach must
 * therefore be called before any message is sent.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.IO;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Xml.XPath;

namespace RemotableObjects
{
    /// <summary>
    /// 连接数据库并缓存数据,对外统一提供接口
    /// </summary>
    public class Consql
    {

        public Consql()
        { 
        
        
        }


        

   }

    /// <summary>
    /// 异步通讯。该类用于通知服务器端的 数据更改 让客户端接收。
    /// </summary>
    public class Cache
    {

        /// <summary>
        /// Created on the first GetInstance call and kept for the life of the process.
        /// </summary>
        private static Cache myInstance;

        /// <summary>
        /// Holds one observer at a time; each Attach replaces the previous one.
        /// </summary>
        public static IObserver Observer;

        private Cache()
        {


        }


        //观察者实体
        public static void Attach(IObserver observer)
        {

            Observer = observer;

         }



        //返回Cache实体
        public static Cache GetInstance()
        {

            if (myInstance==null)
            {
                myInstance = new Cache();

            }


            return myInstance;
        }


        //想客户端发送消息
        //Notify 为被客户端调用方法
        public string MessageString
        {
            // Has no getter: assigning a value calls Notify on the attached observer straight
            // away, so assigning before Attach throws a NullReferenceException.
            set
            {
                Observer.Notify(value);
            }
        }
    }

    /// <summary>
    /// Deriving from MarshalByRefObject means remoting clients get a proxy, and every call below
    /// runs on the server, against the server's startup path.
    /// </summary>
    public class MyRemotableObject : MarshalByRefObject
    {

        //声明数据库连接
        public SqlConnection objConn;
        //声明sql
        private SqlCommand sqlComm;
        //声明数据库读取
        private SqlDataReader dr;
        //声明数据适配器
        public SqlDataAdapter objDA;
        //声明数据库连接字符串
        public string ConnectionString;
        public DataTable objDatatable;
        private string str_ConnStr="";


        #region "构造"
        public MyRemotableObject()
        {
        }
        #endregion

        #region "公用方法"



        /// <summary>
        /// Goes through the singleton's property, so the message reaches the observer registered on
        /// the server side.
        /// </summary>
        public void SetMessage(string message)
        {

            Cache.GetInstance().MessageString = message;
        
        }

        public string GetConnectionString()
        {
            string connString = "Provider=SQLOLEDB.1;";
            XmlDocument objXmlDoc = new XmlDocument();
            string startPath = System.Windows.Forms.Application.StartupPath;
            objXmlDoc.Load(startPath + "\\Sys.XML");
            // Children of licenseInfo/main are read by position: 0 is the data source, 1 the
            // catalog, 2 the user and 3 the password. If the node or any of these children is
            // missing, this throws a NullReferenceException.
            XmlNodeList objNodelist = objXmlDoc.SelectSingleNode("//licenseInfo/main").ChildNodes;
            XmlNode objNode = objNodelist.Item(3);
            // Parts are appended in the order password, user, catalog and data source, giving
            // "Provider=SQLOLEDB.1;Password=...;Persist Security Info=True;User ID=...;Initial
            // Catalog=...;Data Source=...".
            connString = connString + "Password=" + objNode.InnerText + ";Persist Security Info=True;";
            objNode = objNodelist.Item(2);
            connString = connString + "User ID=" + objNode.InnerText + ";";
            objNode = objNodelist.Item(1);
            connString = connString + "Initial Catalog=" + objNode.InnerText + ";";
            objNode = objNodelist.Item(0);
            connString = connString + "Data Source=" + objNode.InnerText;
            if (connString == "")
            {
                throw new Exception("Database connection string is not defined");
            }
            return connString;
        }

        /// <summary>
        /// 临时加的报表服务器
        /// </summary>
        public string GetConnectionStringRPT()
        {
            // Builds exactly the same string as GetConnectionString.
            string connString = "Provider=SQLOLEDB.1;";
            XmlDocument objXmlDoc = new XmlDocument();
            string startPath = System.Windows.Forms.Application.StartupPath;
            objXmlDoc.Load(startPath + "\\Sys.XML");
            XmlNodeList objNodelist = objXmlDoc.SelectSingleNode("//licenseInfo/main").ChildNodes;
            XmlNode objNode = objNodelist.Item(3);
            connString = connString + "Password=" + objNode.InnerText + ";Persist Security Info=True;";
            objNode = objNodelist.Item(2);
            connString = connString + "User ID=" + objNode.InnerText + ";";
            objNode = objNodelist.Item(1);
            connString = connString + "Initial Catalog=" + objNode.InnerText + ";";
            objNode = objNodelist.Item(0);
            connString = connString + "Data Source=" + objNode.InnerText;
            // Only the final check and return sit inside this try, so errors from loading or
            // reading Sys.XML above reach the caller unwrapped.
            try
            {

                if (connString == "")
                {
                    throw new Exception("Database connection string is not defined");
                }
                return connString;

            }
            catch (Exception ex)
            {

                // Rethrows with the inner Source and Message folded into the text; the original
                // exception is not attached.
                throw new Exception("Error in GetConnectionString!!! Source:" + ex.Source.ToString() + " Message:" + ex.Message.ToString());
            }

        }




        //保存上传文件方法
        public bool Save(string filename, byte[] byt)
        {
            try
            {
                string path = System.Windows.Forms.Application.StartupPath + "\\Upload\\";//上传文件存放地址
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    Console.WriteLine("创建目录" + path + "!");
                }
                // A name such as "..\\a.txt" resolves outside Upload, so nothing is written and
                // false is returned.
                if (!InFolder(path, path + filename))
                    return false;//文件名不能指向上传文件夹以外
                // Append mode creates the file if it is missing, so repeated calls with the same
                // name add chunks to its end. Sending 3 chunks of 4 KB gives a 12 KB file.
                using (FileStream file = new FileStream(path + filename, FileMode.Append, FileAccess.Write))
                {
                    file.Write(byt, 0, byt.Length);
                }
                return true;//返回成功状态
            }
            catch (Exception exp)
            {
                Console.WriteLine("发生错误" + exp.ToString());
                //遇到错误，删除文件
                try
                {
                    string path = System.Windows.Forms.Application.StartupPath + "\\Upload\\";//上传文件存放地址
                    string filepath = path + filename;
                    if (File.Exists(filepath))
                    {
                        // Removes the whole file, including chunks written by earlier successful
                        // calls.
                        File.Delete(filepath);
                    }
                }
                catch (Exception exp2)
                {
                    Console.WriteLine("发生错误" + exp2.ToString());
                }
                return false;//返回错误
            }
        }



        /// <summary>
        /// 删除上传文件夹里的指定文件
        /// </summary>
        /// <param name="FileName">要删除文件名</param>
        public bool DeleteFile(string FileName)
        {
           try
           {
                string path = System.Windows.Forms.Application.StartupPath + "\\Upload\\";//上传文件存放地址
                string filepath = path + FileName;
                if (!InFolder(path, filepath))
                    return false;//文件名不能指向上传文件夹以外
                // A missing file still counts as success, so deleting twice returns true both
                // times.
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("发生错误" + ex.ToString());
                return false;
            }
        
        
        }

        /// <summary>
        /// 取得指定文件的文件长度
        /// </summary>
        /// <param name="FileName">文件名</param>
        /// <returns>文件的长度</returns>
        public long GetFileLenth(string FileName)
        {
            long fileLen=0;
            try
            {
                string path = System.Windows.Forms.Application.StartupPath + "\\Upload\\";//上传文件存放地址
                string filepath = path + FileName;
                // A missing file, a name outside Upload and any exception all return 0, the same
                // as an empty file.
                if (File.Exists(filepath) && InFolder(path, filepath))
                {
                  
                    FileInfo finfo = new FileInfo(filepath);
                    fileLen = finfo.Length;

                    return fileLen;
   
                }
                else
                {

                    return 0;
                }
            }
           catch
            {

               return 0;
            }
      
            
        }

        /// <summary>
        /// 从文件固定位置开始读出指定长度的文件
        /// </summary>
        /// <param name="fileName">传过来的文件名</param>
        /// <param name="offset">文件开始位置</param>
        public byte[] ReadFileBtyes(string fileName, int offset, out int length)
        {
            length = 0;

            fileName = System.Windows.Forms.Application.StartupPath + "\\Upload\\" + fileName;//上传文件存放地址
            // Existence is checked before containment; both failures return null.
            if (!File.Exists(fileName))
            {

                return null;
            }
            if (!InFolder(System.Windows.Forms.Application.StartupPath + "\\Upload\\", fileName))
                return null;//文件名不能指向上传文件夹以外

            byte[] bt = new byte[fileName.Length * 2];
            FileStream file = null;
            try
            {
                file = File.OpenRead(fileName);
                // Seeking past the end is allowed, and Read then returns 0, so the method returns
                // null.
                file.Seek(offset, SeekOrigin.Begin);
                // length reports how many bytes of the returned array hold file data; the rest of
                // the array is unused.
                length = file.Read(bt, 0, bt.Length);
                file.Close();
                if (length > 0)
                    return bt;
            }
            catch (Exception exp)
            {
                Console.WriteLine("发生错误" + exp.ToString());
                if (file != null)
                { file.Close(); }
                return null;

            }
            return null;
        }


        /// <summary>
        /// 删除文件夹及其下的所有文件和子文件夹
        /// </summary>
        public bool Deletefolder()
        { 
            try
            {
                string path = System.Windows.Forms.Application.StartupPath + "\\Upload\\";//上传文件存放地址
                if (Directory.Exists(path))
                {
                    
                    DirectoryInfo di = new DirectoryInfo(path);
                    // Deletes Upload recursively, with everything in it; the next Save creates the
                    // folder again.
                    di.Delete(true);
                }
                return true;
            }
            catch(Exception ex)
            {
                Console.WriteLine("发生错误" + ex.ToString());
                return false;
            
            }
             

        }
     
    #endregion

        /// <summary>
        /// 文件路径是否在指定文件夹内
        /// </summary>
        private static bool InFolder(string folder, string filepath)
        {
            // GetFullPath resolves ".." segments before the ordinal prefix test. The folder passed
            // in ends with a backslash, so a sibling such as "Upload2\\x" does not match the
            // "Upload\\" prefix.
            return Path.GetFullPath(filepath).StartsWith(Path.GetFullPath(folder), StringComparison.Ordinal);
        }




    }
}
