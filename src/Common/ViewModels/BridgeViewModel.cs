using Microsoft.Extensions.Logging;
using System;

namespace Application.TORRALIX.Bridge.Common.ViewModels
{
    // Define the BridgeViewModel class which extends the BaseViewModel class
    public abstract class BridgeViewModel : Application.TORRALIX.Common.BaseViewModel
    {
        // Define a public abstract method for the initialization of the view model
        public abstract void Initialize(IServiceProvider serviceProvider, ILogger logger);

        // Constructor for the BridgeViewModel class
        public BridgeViewModel()
        {
            // Get a logger from the service provider
            var type = typeof(ILogger<>).MakeGenericType(GetType());
            // GetType() is the concrete screen type, so the logger's category names that screen.
            // The logger is null when no ILogger<T> is registered. Initialize runs before the
            // derived constructor body, though derived field initializers have already run.
            var logger = Application.TORRALIX.Common.TORRALIXApplication._Host.Services.GetService(type) as ILogger;

            // Initialize the view model with the service provider and logger
            Initialize(Application.TORRALIX.Common.TORRALIXApplication._Host.Services, logger!);
        }
    }
}
