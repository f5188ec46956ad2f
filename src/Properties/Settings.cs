/*
 * Creates one shared Settings instance on first access, using double-checked locking so that only
 * one instance is created across threads.
 */
namespace MARS.Properties {
    
    
    public class Settings : System.Configuration.ApplicationSettingsBase {
        private static Settings m_Value;
        
        public static Settings Value {
            get {
                // This outer check skips the lock once the instance exists. The inner check, taken
                // while holding the lock, stops two threads that both saw null from each creating
                // an instance.
                if ((m_Value == null)) {
                    System.Threading.Monitor.Enter(m_SyncObject);
                    try {
                        if ((m_Value == null)) {
                            m_Value = new Settings();
                        }
                    }
                    finally {
                        System.Threading.Monitor.Exit(m_SyncObject);
                    }
                }
                return m_Value;
            }
        }
        private static object m_SyncObject = new object();
    }
}
