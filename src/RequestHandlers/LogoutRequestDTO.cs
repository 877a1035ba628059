/*
 * Empty request body for logout; it carries no fields.
 */
namespace FENREVIA.Framework.Backend.RequestHandlers;

public class LogoutRequestDTO {
}
