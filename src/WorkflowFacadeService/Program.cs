using System;
using System.Linq;
using System.ServiceModel;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Hosts the facade, publish and subscription services on the endpoints of App.config until Enter.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Each host takes its endpoints from App.config by its service type.
            ServiceHost[] hosts = new[] { typeof(WorkflowPublishService), typeof(WorkflowSubscriptionService), typeof(WorkflowFacadeService) }
                .Select(service => new ServiceHost(service)).ToArray();
            foreach (ServiceHost host in hosts)
            {
                host.Open();
            }
            // The tests wait for this line, so it comes after every Open and must keep its opening
            // words.
            Console.WriteLine("Workflow back end ready; press Enter to stop.");
            Console.ReadLine();
            foreach (ServiceHost host in hosts)
            {
                host.Close();
            }
        }
    }
}
