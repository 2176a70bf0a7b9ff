namespace Selmevex.Core.Component.Cad.Implementation.Toolkits{
  /// <summary>
  /// Singleton for the kernel initialises the cad kernel and provides access to it via property Instance.
  /// </summary>
  public class KernelSingleton
  {
      /// <summary>
      /// Private lock object for creating the singleton.
      /// </summary>
      static readonly object syncRoot = new object();

      /// <summary>
      /// Building the singleton starts the shared session.
      /// </summary>
      private readonly Kernel kernel = new Kernel( true /*first instance per client starts the session up*/);

      /// <summary>
      /// Volatile so the unlocked check in Instance sees a fully built object.
      /// </summary>
      static volatile KernelSingleton instance;

      private KernelSingleton()
      {
        
      }

      /// <summary>
      /// The singleton instance of the kernel.
      /// Rerturns a new instance the first time you call it.
      /// </summary>
      public static Kernel Instance
      {
          get
          {
              if (instance == null)
              {
                  lock (syncRoot)
                  {
                      // Checked again inside the lock so two racing threads build only one
                      // instance.
                      if (instance == null)
                      {
                          instance = new KernelSingleton();
                      }
                  }
              }

              return instance.kernel;
          }
      }

      /// <summary>
      /// Shuts down the kernel and releases the singleton instance.
      /// </summary>
      public static void Terminate()
      {
          // Throws if called before Instance was ever read or after a previous Terminate.
          instance.kernel.KernelShutdown(true);
          instance = null;
      }

  }
}
