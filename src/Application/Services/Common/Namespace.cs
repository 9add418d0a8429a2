/*
 * The namespace Dto/Armory/ArmoryProfileDto.cs imports. Nothing in it is used, so it declares no
 * types.
 */
namespace EvdaNix.Api.Application.Services.Common;
