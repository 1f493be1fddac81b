// Stand-in for the DCI application framework, which is the maker's and served by no
// registry: only the members that EntryPoint uses, so that it builds and runs outside
// a DCI host process.
using System.Threading;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;

namespace vs.com.dalbero.easbg.easbu.dci.ped.itf
{
    public enum LOG_LEVEL
    {
        ERROR
    }

    public interface IDCIConfiguration
    {
        /// <summary>Settings handed to the application by its host.</summary>
        object GlobalParamMap { get; }
    }

    public interface IDCILog
    {
        void log(LOG_LEVEL level, string message);
    }
}

namespace vs.com.dalbero.gdsbg.easbu.dci.ped.itf
{
    /// <summary>Tells the host that the application is alive; counts each heartbeat.</summary>
    public class DCIProcessLife
    {
        private int m_iHeartBeats;

        public int HeartBeats
        {
            get { return Volatile.Read(ref m_iHeartBeats); }
        }

        public void onHeartBeating()
        {
            Interlocked.Increment(ref m_iHeartBeats);
        }
    }
}

namespace vs.com.dalbero.easbg.easbu.dci.ped.impl
{
    public abstract class DCIApplicationBase
    {
        private readonly IDCILog m_idcil;
        private volatile bool m_IsStopped = false;

        protected DCIApplicationBase(IDCIConfiguration idcic, IDCILog idcil)
        {
            m_idcil = idcil;
            DCIProcessLife = new DCIProcessLife();
        }

        public DCIProcessLife DCIProcessLife { get; private set; }

        public bool IsStopped
        {
            get { return m_IsStopped; }
        }

        public virtual bool init()
        {
            return true;
        }

        public virtual bool start()
        {
            return true;
        }

        public virtual void stop()
        {
            m_IsStopped = true;
        }

        protected void log(LOG_LEVEL level, string message)
        {
            m_idcil.log(level, message);
        }
    }
}
