using System;
using System.Diagnostics;
using System.Threading;
using System.Globalization;

namespace Weldatix.Machine
{
    /// <summary>
    /// Monitora il sistema su cui PSC è in esecuzione
    /// </summary>
    public class SystemMonitor
    {
        /// <summary>
        /// Timer period in milliseconds, default 1000.
        /// </summary>
        int updateTime;                 //Ciclo di Update del monitor
        Timer timer;                    //Timer di aggiornamento dei dati
        
        //Dati di paramentro per il calcolo dell'usage del disco
        decimal drpct;
        /// <summary>
        /// Previous raw disk sample and timestamp; both start at zero, so the first disk reading is
        /// computed against zero.
        /// </summary>
        ulong prevBase;
        ulong prevTime;

        //Stato del timer
        bool running;

        //Dati correnti
        decimal[] currentCpuUsage;      //Cpu
        /// <summary>
        /// Holds the raw Available MBytes value, so the unit is megabytes.
        /// </summary>
        ulong currentMemoryAvaible;     //Memoria
        decimal currentDiskUsage;       //Disco
        float[] currentNetworkUsage = new float[0];    //Rete

        //Contatori per la lettura dei valori di sistema
        PerformanceCounter[] cpuCounterList;        //Cpu
        PerformanceCounter memoryCounter;           //Memoria
        PerformanceCounter diskCounter;             //Disco 
        PerformanceCounter[]  networkCounterList = new PerformanceCounter[0];   //Rete

        //Controllo relativo alle misure effettuate
        int misureMask;
        int totalMisure;
        /// <summary>
        /// Sized to totalMisure and reused by GetCurrentData, so callers receive the same array
        /// each time.
        /// </summary>
        decimal[] currentData;

        int cpuNumber;

        /// <summary>
        /// Restituisce il numero di misure effettuate
        /// </summary>
        public int MisureCount
        {
            get { return totalMisure; }
        }

        /// <summary>
        /// Ultimo valore di Utilizzo della cpu
        /// </summary>
        public decimal[] CpuUsage
        {
            get { return currentCpuUsage; }
        }

        /// <summary>
        /// Ultimo valore sull'utlizzo della rete
        /// </summary>
        public float[] NetworkUsage
        {
            get { return currentNetworkUsage; }
        }

        /// <summary>
        /// Unltimo valore sulla memoria disponibile
        /// </summary>
        public ulong MemoryAvaible
        {
            get { return currentMemoryAvaible; }
        }

        /// <summary>
        /// Ultimo valore su l'uso del disco
        /// </summary>
        public decimal DiskUsage
        {
            get { return currentDiskUsage; }
        }


        /// <summary>
        /// Windows NT la prima subsample di un conatore per alcuni di questi informazioni non rileva nessun risultato.
        /// </summary>
        ulong[] u_oldCPU;
        /// <summary>
        /// Windows NT la prima subsample di un conatore per alcuni di questi informazioni non rileva nessun risultato.
        /// </summary>
        ulong[] u_oldNano;

        /// <summary>
        /// Imposta/Restituisce l'intervallo di Update del monitor (misurato in millisecondi)
        /// </summary>
        public int UpdateTime
        {
            get { return updateTime; }
            set 
            { 
                updateTime = value;
                // When stopped the due time stays infinite, so changing the period never starts
                // sampling by itself.
                if (running)
                    timer.Change(updateTime, updateTime);
                else
                //Nato stooppando
                    timer.Change(Timeout.Infinite, updateTime);
            }
        }

        /// <summary>
        /// Indica se il monitor è in esecuzione
        /// </summary>
        public bool IsRunning
        {
            get { return running; }
        }

        /// <summary>
        /// Evento per l'aggiornamento dei dati
        /// </summary>
        public event EventHandler Update;

        /// <summary>
        /// Inizializza il monitor di sistema
        /// </summary>
        /// <param name="cpuNumber">numero di CPU da gestire</param>
        public SystemMonitor(int cpuNumber)
        {
            this.cpuNumber = cpuNumber;

            //Non è in esecuzione
            running = false;

            //Di default mostra tutto
            misureMask = 0xFF;

            //Imposta il provider dei performance counter a inglese
            CultureInfo oldci = Thread.CurrentThread.CurrentCulture;
            // Counters are created under en-US so the English category and counter names resolve;
            // the caller's culture is restored afterwards.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);
            
            //Valore di Update di default
            updateTime = 1000;

            //Prepara la lista delle CPU
            currentCpuUsage = new decimal[cpuNumber];
            cpuCounterList = new PerformanceCounter[cpuNumber];
            u_oldCPU = new ulong[cpuNumber];
            u_oldNano = new ulong[cpuNumber];
            // Processor instances are named "0", "1", ...; cpuNumber must not exceed the
            // processors present or the counter fails on first read.
            for(int i = 0; i < cpuNumber; i++)       
                cpuCounterList[i]= new PerformanceCounter ("Processor", "% Processor Time", i.ToString ());           

            //Prepara il contatore per la memoria
            memoryCounter = new PerformanceCounter("Memory","Available MBytes");

            //Prepara il contatore per il disco
            diskCounter = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total");

            //Prepara il monitoraggio per la rete
            PerformanceCounterCategory[] cats = PerformanceCounterCategory.GetCategories();
            foreach (PerformanceCounterCategory cat in cats)
            {
                // If this category is missing, networkCounterList stays empty and no network
                // usage is measured.
                if (cat.CategoryName == "Network Interface")
                {
                    //Prepara le misure per la rete;
                    string[] netInstances = cat.GetInstanceNames();
                    networkCounterList = new PerformanceCounter[netInstances.Length];
                    currentNetworkUsage = new float[netInstances.Length];

                    for (int j = 0; j < netInstances.Length; j++)
                        networkCounterList[j] = new PerformanceCounter("Network Interface", "Bytes Sent/sec", netInstances[j]);
                }
            }

            //Ripristina le impostazioni di cultura corrente
            Thread.CurrentThread.CurrentCulture = oldci;
            
            //Calcola il numero di misure che si effettuaranno
            ComputeTotalMisure();

            //Prepara il timer ma non fa partire il monitoraggio
            timer = new Timer(new TimerCallback(timer_Tick), this, Timeout.Infinite, updateTime);
        }

        /// <summary>
        /// Attiva
        /// </summary>
        public void Start()
        {
            if (!running)
            {
                running = true;
                // A due time of zero takes the first sample at once, then every updateTime ms.
                timer.Change(0, updateTime);
            }
        }

        /// <summary>
        /// Disattiva il monitor di sistema
        /// </summary>
        public void Stop()
        {
            if (running)
            {
                running = false;
                timer.Change(Timeout.Infinite, updateTime);
            }
        }

        /// <summary>
        /// Pulisce la maschera completamente di configurazione del monitoraggio
        /// </summary>
        public void ClearAllMonitorMask()
        {
            misureMask = 0;
            ComputeTotalMisure();
        }

        /// <summary>
        /// Setta i bit contenuti nella maschera
        /// </summary>
        public void SetMonitorMask(SystemMonitorMisureMask mask)
        {
            int m = (int)mask;
            misureMask |= m;
            ComputeTotalMisure();
        }

        /// <summary>
        /// Resetta i bit contenuti nella maschera
        /// </summary>
        public void ClearMonitorMask(SystemMonitorMisureMask mask)
        {
            int m = (int)mask;
            misureMask &= ~m;
            ComputeTotalMisure();
        }

        /// <summary>
        /// Verifica se la maschera contiene quella misure
        /// </summary>
        public bool HashMonitorMask(SystemMonitorMisureMask mask)
        {
            int m = (int)mask;
            return ((misureMask & m) != 0);
        }
        
        /// <summary>
        /// Calcola il numero di misure totali 
        /// </summary>
        private void ComputeTotalMisure()
        {
            // Count order must match GetCurrentData: CPUs, memory, disk, network. With 4 CPUs,
            // memory and 2 adapters enabled the array has 7 entries.
            totalMisure = 0;
            if ((HashMonitorMask(SystemMonitorMisureMask.CpuPercent)))     
                totalMisure += cpuNumber;
            if ((HashMonitorMask(SystemMonitorMisureMask.MemoryUsage)))     
                totalMisure++;            
            if ((HashMonitorMask(SystemMonitorMisureMask.DiskUsage)))
                totalMisure++;
            if ((HashMonitorMask(SystemMonitorMisureMask.NetUsage)))
                totalMisure += networkCounterList.Length;

            //Alloca lo spazio per le misure
            currentData = new decimal[totalMisure];
        }

        /// <summary>
        /// Metodo di aggiornamento del timer tick
        /// </summary>
        /// <param name="sender"></param>
        private void timer_Tick(object sender)
        {
            //Se non ci sono misure da effettuare, ritorna
            if (misureMask == 0)
                return;

            CounterSample sample;

            //Cpu
            if ((HashMonitorMask(SystemMonitorMisureMask.CpuPercent)))
            {
                for (int i = 0; i < cpuNumber; i++)
                {
                    try
                    {
                        // The tick runs on a thread-pool thread; readers may see values from two
                        // different ticks.
                        sample = cpuCounterList[i].NextSample();
                        currentCpuUsage[i] = GetCPUPercentValue(i, sample.RawValue, sample.TimeStamp100nSec);
                    }
                    catch (Exception)
                    {
                        currentCpuUsage[i] = 0;
                    }
                }
            }

            //Memoria
            if ((HashMonitorMask(SystemMonitorMisureMask.MemoryUsage)))
            {
                // As in the CPU loop, a failed read gives zero and the tick goes on.
                try
                {
                    sample = memoryCounter.NextSample();
                    currentMemoryAvaible = (ulong)sample.RawValue;
                }
                catch (Exception)
                {
                    currentMemoryAvaible = 0;
                }
            }
            
            //Disco
            if ((HashMonitorMask(SystemMonitorMisureMask.DiskUsage)))
            {
                try
                {
                    // The timestamp is the base and the raw value the disk time.
                    sample = diskCounter.NextSample();
                    currentDiskUsage = GetDiskPercentValue(sample.TimeStamp100nSec, sample.RawValue);
                }
                catch (Exception)
                {
                    currentDiskUsage = 0;
                }
            }

            //Rete
            if ((HashMonitorMask(SystemMonitorMisureMask.NetUsage)))
            {
                for (int i = 0; i < networkCounterList.Length; i++)
                {
                    try
                    {
                        currentNetworkUsage[i] = networkCounterList[i].NextValue();
                    }
                    catch (Exception)
                    {
                        currentNetworkUsage[i] = 0;
                    }
                }
            }

            //Richiama il metodo di update
            if (Update != null)
                Update(this, new EventArgs());
        }

        /// <summary>
        /// Calcola, a partire dai dati correnti salvati nella cache, il nuove valore raw delle misure
        /// </summary>
        public decimal[] GetCurrentData()
        {
            // The result is fully written only if the mask is unchanged since the last
            // ComputeTotalMisure; entries keep the last sampled values.
            int j = 0;

            //Cpu
            if ((HashMonitorMask(SystemMonitorMisureMask.CpuPercent)))
            {
                for (int i = 0; i < currentCpuUsage.Length; i++)
                    currentData[j++] = currentCpuUsage[i];
            }

            //Memoria
            if ((HashMonitorMask(SystemMonitorMisureMask.MemoryUsage)))        
                currentData[j++] = currentMemoryAvaible;

            //Disco
            if ((HashMonitorMask(SystemMonitorMisureMask.DiskUsage)))
                currentData[j++] = currentDiskUsage;

            //Rete
            if ((HashMonitorMask(SystemMonitorMisureMask.NetUsage)))
            {
                for (int i = 0; i < currentNetworkUsage.Length; i++)
                    currentData[j++] = Convert.ToDecimal(currentNetworkUsage[i]);
            }

            return currentData;
        }

        /// <summary>
        /// Quello che otteniamo dal counter Windows deve essere così processato:
        /// delta_PercentDiskTime / delta_PercentDiskTime_Base * 100
        /// </summary>
        decimal GetDiskPercentValue(long PercentDiskTime_Base, long PercentDiskTime)
        {
            UInt64 u_Base = (ulong)PercentDiskTime_Base;
            UInt64 u_time = (ulong)PercentDiskTime;

            decimal d_prevBase = Convert.ToDecimal(prevBase);
            decimal d_prevTime = Convert.ToDecimal(prevTime);

            decimal d_Base = Convert.ToDecimal(u_Base);
            decimal d_time = Convert.ToDecimal(u_time);

            // Equal consecutive bases give zero instead of dividing by zero.
            if (0 == (d_prevBase - d_Base))
                drpct = 0;
            else
                drpct = (((d_prevTime - d_time) * 100) / (d_prevBase - d_Base));

            prevBase = u_Base;
            prevTime = u_time;

            return (drpct);
        }

        /// <summary>
        /// Quello che otteniamo dal counter Windows deve essere così processato:
        /// (1 -delta_systime / delta_timeStamp_Sys100NS) * 100
        /// </summary>
        decimal GetCPUPercentValue(int cpuIdx, long percentProcessorTime, long timeStamp_Sys100NS)
        {
            decimal t = 0;

            UInt64 u_systime = (ulong)percentProcessorTime;
            UInt64 u_timeStamp_Sys100NS = (ulong)timeStamp_Sys100NS;

            decimal d_systime = Convert.ToDecimal(u_systime);
            decimal d_timeStamp_Sys100NS = Convert.ToDecimal(u_timeStamp_Sys100NS);
            decimal d_old = Convert.ToDecimal(u_oldCPU[cpuIdx]);
            decimal d_oldNano = Convert.ToDecimal(u_oldNano[cpuIdx]);

            // Two samples with the same timestamp give zero instead of dividing by zero.
            if (0 == (d_timeStamp_Sys100NS - d_oldNano))
            {
                t = 0;
            }
            else
                t = (1 - ((d_systime - d_old) / (d_timeStamp_Sys100NS - d_oldNano))) * 100;

            // The current sample becomes the baseline for the next tick; the first reading per CPU
            // is measured from zero.
            u_oldCPU[cpuIdx] = u_systime;
            u_oldNano[cpuIdx] = u_timeStamp_Sys100NS;

            return (t);
        }
    }
}
